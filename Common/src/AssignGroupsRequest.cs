/*
 * Turns one request string into two answers: the highest group number, and the group a given belt
 * belongs to. The constructor feeds each space-separated token to GroupAssignmentFromData, which
 * uses ParseNumber for the group and for each belt, then flattens the surviving assignments into
 * belt-to-group pairs held in a lookup that GroupForBelt reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Common
{
    /// <summary>
    /// Parses space-separated "group:belt,belt" entries into a belt-to-group lookup; entries whose
    /// group number is below 1 or unparsable, or that have no colon, are dropped.
    /// </summary>
    public class AssignGroupsRequest
    {
        public struct GroupAssignment
        {
            public int Group { get; set; }
            public List<long> Belts { get; set; }
        }
        private ILookup<long, int> beltLookup;
        private int groupCount;

        public AssignGroupsRequest(string apiData)
        {
            // The query is deferred, so the Max and the lookup below each parse apiData again.
            var assignments = apiData.Split(' ')
                .Select(data => GroupAssignmentFromData(data))
                .Where(groupAssignment => groupAssignment.HasValue)
                .Select(groupAssignment => groupAssignment.Value);

            // Highest group number, not a count of distinct groups: "1:5 3:6" gives 3. At least
            // one token must parse, or Max throws.
            groupCount = assignments.Max(assignment => assignment.Group);

            beltLookup = assignments.SelectMany(
                groupAssignment => groupAssignment.Belts.Select(
                    belt => new KeyValuePair<long, int>(belt, groupAssignment.Group)))
                .ToLookup(a => a.Key, a => a.Value);
        }

        public int? GroupForBelt(long belt)
        {
            // Casting to int? makes an unknown belt give null rather than 0; a belt listed under
            // several groups gets the first in input order.
            return beltLookup[belt].Cast<int?>().FirstOrDefault();
        }

        public int GroupCount { get { return groupCount; } }

        private long ParseNumber(string beltString)
        {
            int belt;
            return Int32.TryParse(beltString, out belt) ? belt : -1;
        }

        private GroupAssignment? GroupAssignmentFromData(string data)
        {
            string[] split = data.Split(':');
            int groupNumber = (int)ParseNumber(split.ElementAtOrDefault(0));
            if (groupNumber < 1 || split.Length < 2)
            {
                return null;
            }

            // Unparsable or negative belts are dropped, so "2:10,x,12" yields belts 10 and 12;
            // anything after a second colon is ignored.
            List<long> belts = split.ElementAtOrDefault(1)
                .Split(',')
                .Select(ParseNumber)
                .Where(belt => belt >= 0).ToList();

            return new GroupAssignment
            {
                Group = groupNumber,
                Belts = belts
            };
        }
    }
}
