using System;
using System.Collections.Generic;

using CrossCheckCS;

namespace KWCrossCheckWizard.View
{
    public class CrossCheckTableResults
    {
        List<KW_CrossCheckResult> m_left_results;
        List<KW_CrossCheckResult> m_right_results;

        bool m_left_results_from_crossover_test;
        bool m_right_results_from_crossover_test;

        /// <summary>
        /// Results whose play side is neither left nor right are dropped without notice.
        /// </summary>
        public CrossCheckTableResults(List<KW_CrossCheckResult> results)
        {
            m_left_results = new List<KW_CrossCheckResult>();
            m_right_results = new List<KW_CrossCheckResult>();

            // Route results from kw cross check to specific left/right lists
            // left results are those played on the left speaker and right results are those played on the right speaker
            // all results should have been saved in the same order for left and right
            foreach (KW_CrossCheckResult result in results)
            {
                if (result.PlaySide == KW_CrossCheck.SIDE_LEFT)
                {
                    m_left_results.Add(result);
                    // Only the last result on each side sets the crossover flag; earlier results
                    // do not affect it.
                    m_left_results_from_crossover_test = (result.PlaySide != result.RecordSide);
                }
                if (result.PlaySide == KW_CrossCheck.SIDE_RIGHT)
                {
                    m_right_results.Add(result);
                    m_right_results_from_crossover_test = (result.PlaySide != result.RecordSide);
                }
            }

            // Check number of results is correct
            if (m_left_results.Count != m_right_results.Count) 
            {
                throw new KW_CrossCheckException("Left and Right number of results do not match");
            }

            // Check result ordering is correct
            for (int i = 0; i != m_left_results.Count; i++)
            {
                // Frequencies at the same index may differ by up to 0.1. For example, 1000.05
                // paired with 1000 passes, while 1000.2 paired with 1000 throws.
                if (Math.Abs(m_left_results[i].TestFrequency - m_right_results[i].TestFrequency) > 0.1)
                {
                    throw new KW_CrossCheckException("Left test frequency does not match corresponding right test frequency");
                }
            }
        }

        public List<KW_CrossCheckResult> GetLeftResults()
        {
            return m_left_results;
        }

        public List<KW_CrossCheckResult> GetRightResults()
        {
            return m_right_results;
        }

        public bool AreLeftResultsFromACrossoverTest()
        {
            return m_left_results_from_crossover_test;
        }

        public bool AreRightResultsFromACrossoverTest()
        {
            return m_right_results_from_crossover_test;
        }
    }
}
