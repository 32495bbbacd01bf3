/*
 * Stores three GUID values, for the score, the probability and the site probabilities, as static
 * fields read through the class name.
 */
using System;

namespace IMP.PhosphoRS2Node
{
    public class PTMSiteScorerGuids
    {
        /// <summary>
        /// Private, so the class is never instantiated and the fields are reached only statically.
        /// </summary>
        private PTMSiteScorerGuids() { }

        /// <summary>
        /// PhosphoRS score
        /// </summary>
        public static Guid pRSScoreGuid
            = new Guid("67A9CEEA-D1D8-4730-BE55-8B2E079D3BCD");

        /// <summary>
        /// PhosphoRS probability
        /// </summary>
        public static Guid pRSProbabilityGuid
            = new Guid("648CA109-D0D0-4CEE-A4BC-6B65CE8B29B5");

        public static Guid pRSSiteProbabilities
            = new Guid("4BAA6FCD-F366-46A4-AD29-674B23C5641C");
    }
}
