/*
 * Converts entitlements between names, enum values, and a settings string of their integer values
 * separated by commas.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Common.Enums
{
    public static class EntitlementMethods
    {
        /// <summary>
        /// The match ignores case, and any name other than smartstation gives null.
        /// </summary>
        public static Entitlement? FromString(string value)
        {
            if (value.ToLower() == "smartstation")
            {
                return Entitlement.Smartstation;
            }

            return null;
        }

        public static String ToSettingsString(this List<Entitlement> entitlements)
        {
            // For example, entitlements whose values are 1 and 4 become "1,4", and an empty list
            // gives an empty string.
            IEnumerable<string> entitlementStrings = entitlements.Select(e => ((int)e).ToString());
            return String.Join(",", entitlementStrings);
        }

        public static List<Entitlement> FromSettingsString(String str)
        {

            try
            {
                return str.Split(',')
                    .Select(i =>
                    {
                        try
                        {
                            // A piece that is not an integer becomes null and is dropped, so
                            // "1,x,4" gives values 1 and 4. The number is cast without checking
                            // that it names a defined entitlement.
                            return (Entitlement?)int.Parse(i);
                        }
                        catch (Exception)
                        {
                            return null;
                        }
                    })
                    .Where(optional => optional.HasValue)
                    .Select(optional => optional.Value)
                    .ToList();
            }
            catch (Exception e)
            {
                // A null input fails at Split and ends up here, so the method returns an empty
                // list.
                Console.WriteLine(e);
            }

            return new List<Entitlement>();
        }
    }
}
