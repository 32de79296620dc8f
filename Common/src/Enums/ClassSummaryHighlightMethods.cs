/*
 * Maps each summary highlight value to the key used to look up its localized text.
 */
namespace Common.Enums
{
    public static class ClassSummaryHighlightMethods
    {
        public static string LocalizedResourceKey(ClassSummaryHighlight value)
        {
            string resource;
            switch (value)
            {
                case ClassSummaryHighlight.AverageEffort:
                    {
                        resource = "AverageEffort";
                        break;
                    }
                case ClassSummaryHighlight.Meps:
                    {
                        // This key is lower-case, unlike AverageEffort.
                        resource = "meps";
                        break;
                    }
                // Any highlight other than AverageEffort and Meps gets an empty key.
                default:
                    {
                        resource = "";
                        break;
                    }
            }
            return resource;
        }
    }
}
