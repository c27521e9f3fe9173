using CrossCheckCS;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace KWCrossCheckWizard.View
{
    /// <summary>
    /// Interaction logic for CrossCheckResultTable.xaml
    /// </summary>
    public partial class CrossCheckResultTable : UserControl
    {
        public CrossCheckResultTable()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Builds one row per left result and reads the right list at the same index, so the right
        /// list must hold at least as many entries as the left.
        /// </summary>
        public void AddCrossCheckResults(List<KW_CrossCheckResult> kw_results)
        {
            ClearTable();
            // get all results ordered by left and right
            CrossCheckTableResults tableResults = new CrossCheckTableResults(kw_results);
            List<KW_CrossCheckResult> leftResults = tableResults.GetLeftResults();
            List<KW_CrossCheckResult> rightResults = tableResults.GetRightResults();

            // create rows and cells
            int size_of_table = 7;
            // All rows are created before any text is added, because the fill loop below looks
            // each row up by index i.
            for (int i = 0; i != leftResults.Count; ++i)
            {
                // add row
                m_table_row_group.Rows.Add(new TableRow());
                // add cells
                TableRow tr = m_table_row_group.Rows.Last();
                // There are seven cells per row. Cells 0 and 6 stay empty as outer margins, and
                // cells 1 to 5 hold result, deviation, frequency, deviation, result.
                for (int j = 0; j != size_of_table; ++j)
                {
                    tr.Cells.Add(new TableCell());
                }
            }

            // to indicate where the text needs to be placed in each table row
            int index_to_text_result_left = 1;
            int index_to_text_result_left_amp = 2;
            int index_to_text_freq = 3;
            int index_to_text_result_right_amp = 4;
            int index_to_text_result_right = 5;

            // populate the table
            for (int i = 0; i != leftResults.Count; ++i)
            {
                // for both left and right tables
                for (int j = 0; j != 2; ++j)
                {
                    // get the indices to the cells that need text
                    int index_result = j == 0 ? index_to_text_result_left : index_to_text_result_right;
                    int index_amplitude = j == 0 ? index_to_text_result_left_amp : index_to_text_result_right_amp;
                    // j = 0 fills the left ear's cells and j = 1 fills the right ear's cells.
                    KW_CrossCheckResult r = j == 0 ? leftResults[i] : rightResults[i];

                    var tr = m_table_row_group.Rows.ElementAt(i);

                    // ** Add the text to the left and right tables **
                    // add the frequency text in the middle of the results tables
                    if(j == 0)
                        tr.Cells.ElementAt(index_to_text_freq).Blocks.Add(new Paragraph(new Run(r.TestFrequency.ToString())));

                    // if not a pass, indicate the reason
                    string result = r.Result;
                    // This is an exact, case-sensitive match. Any other result gets its reason
                    // appended, for example "Fail (reason)".
                    if (!r.Result.Equals("Pass"))
                    {
                        result += " (" + r.Reason + ")";
                    }

                    Paragraph p1 = new Paragraph(new Run(result));
                    p1.TextAlignment = j == 0 ? TextAlignment.Left : TextAlignment.Right;

                    // if outside the tolerance (amplitude devaition)
                    Brush brush = r.Result.Equals("Pass") ? Brushes.Green : Brushes.Red;
                    p1.Foreground = brush;

                    tr.Cells.ElementAt(index_result).Blocks.Add(p1);

                    // Shows two decimals, so 1.456 becomes "1.46".
                    tr.Cells.ElementAt(index_amplitude).Blocks.Add(new Paragraph(new Run(string.Format("{0:0.00}", r.AmplitudeDeviation))));
                }

                // for alternating greys
                SolidColorBrush lightGrey = this.FindResource("eMoyoColourCrossCheckLightGrey") as SolidColorBrush;
                SolidColorBrush white = new SolidColorBrush(Colors.White);
                // Even rows, starting with row 0, are grey and odd rows are white.
                SolidColorBrush rowBackground = (i % 2 == 0) ? lightGrey : white;
                // Only cells 1 to 5 are shaded, so the outer margin cells keep no background.
                for (int k = 1; k != size_of_table - 1; ++k)
                {
                    m_table_row_group.Rows.ElementAt(i).Cells.ElementAt(k).Background = rowBackground;
                }

                // to put in a right border around each cell
                for(int m = 1; m != size_of_table - 2; ++m)
                {
                    // Cells 1 to 4 get a right border. Cell 5 gets none, so no line is drawn after
                    // the last result column.
                    m_table_row_group.Rows.ElementAt(i).Cells.ElementAt(m).BorderBrush = lightGrey;
                    m_table_row_group.Rows.ElementAt(i).Cells.ElementAt(m).BorderThickness = new Thickness(0, 0, 1, 0);
                }
            }

            // Clearing first stops repeated calls from stacking header paragraphs.
            ResultTableHeader_ResultLeft.Blocks.Clear();
            ResultTableHeader_ResultRight.Blocks.Clear();
            // Add the column headers for the left and right tables
            if (tableResults.AreLeftResultsFromACrossoverTest())
            {
                ResultTableHeader_ResultLeft.Blocks.Add(new Paragraph(new Run("Result (using crossover)")));
            }
            else
            {
                ResultTableHeader_ResultLeft.Blocks.Add(new Paragraph(new Run("Result")));
            }

            if (tableResults.AreRightResultsFromACrossoverTest())
            {
                ResultTableHeader_ResultRight.Blocks.Add(new Paragraph(new Run("Result (using crossover)")));
            }
            else
            {
                ResultTableHeader_ResultRight.Blocks.Add(new Paragraph(new Run("Result")));
            }

            // Exactly one paragraph was added to each header just above, so FirstOrDefault is not
            // null here.
            ResultTableHeader_ResultLeft.Blocks.FirstOrDefault().TextAlignment = TextAlignment.Left;
            ResultTableHeader_ResultRight.Blocks.FirstOrDefault().TextAlignment = TextAlignment.Right;
        }

        public void ClearTable()
        {
        }
    }
}
