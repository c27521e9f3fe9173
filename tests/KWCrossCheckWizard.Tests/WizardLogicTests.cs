/*
 * Checks two pieces of the wizard's logic without any device: CrossCheckTableResults, which pairs
 * left and right results, and TestPageViewModel, which raises PropertyChanged for progress and
 * status. Results are built straight from result strings by the Result helper.
 */
using System.Collections.Generic;
using CrossCheckCS;
using KWCrossCheckWizard.View;
using KWCrossCheckWizard.ViewModel;
using Xunit;

namespace KWCrossCheckWizard.Tests
{
    public class WizardLogicTests
    {
        /// <summary>
        /// The frequency is formatted with the current culture, so under a comma culture it gives
        /// "125,00", which the result parser also accepts.
        /// </summary>
        static KW_CrossCheckResult Result(char play, char record, double frequency) =>
            new KW_CrossCheckResult($"a={play};b={record};c={frequency:0.00};d=1;e=-30;f=-30;g=40;h=0;i=Pass;j=None;");

        [Fact]
        public void TableSplitsBySideAndTakesTheCrossoverFlagFromEachSidesLastResult()
        {
            // Results split by PlaySide; the left side's last result plays L and records R, so the
            // left counts as a crossover test, while the right's last is R to R. 125 and 125.05
            // still pair as one frequency.
            var table = new CrossCheckTableResults(new List<KW_CrossCheckResult>
            {
                Result('L', 'L', 125), Result('R', 'R', 125.05), Result('L', 'R', 250), Result('R', 'R', 250)
            });

            Assert.Equal(2, table.GetLeftResults().Count);
            Assert.Equal('R', table.GetRightResults()[0].PlaySide);
            Assert.True(table.AreLeftResultsFromACrossoverTest());
            Assert.False(table.AreRightResultsFromACrossoverTest());
        }

        [Fact]
        public void TableRefusesUnpairedResults()
        {
            Assert.Equal("Left and Right number of results do not match",
                Assert.Throws<KW_CrossCheckException>(() => new CrossCheckTableResults(new List<KW_CrossCheckResult>
                    { Result('L', 'L', 125), Result('R', 'R', 125), Result('L', 'L', 250) })).Message);
            // A gap of 0.2 Hz is too wide to pair, where 0.05 passed above.
            Assert.Equal("Left test frequency does not match corresponding right test frequency",
                Assert.Throws<KW_CrossCheckException>(() => new CrossCheckTableResults(new List<KW_CrossCheckResult>
                    { Result('L', 'L', 125), Result('R', 'R', 125.2) })).Message);
        }

        [Fact]
        public void ViewModelRaisesChangesForTheSideItIsGiven()
        {
            var viewModel = new TestPageViewModel();
            var changed = new List<string>();
            viewModel.PropertyChanged += (s, e) => changed.Add(e.PropertyName);

            viewModel.UpdateProgress(KW_CrossCheck.SIDE_LEFT, 45);
            viewModel.UpdateStatus(KW_CrossCheck.SIDE_RIGHT, "Testing 1000 Hz ...");
            viewModel.UpdateStatus('X', "ignored");
            // Setting the same progress again, and the unknown side 'X', raise nothing, so only
            // two changes are recorded.
            viewModel.UpdateProgress(KW_CrossCheck.SIDE_LEFT, 45);

            Assert.Equal(new[] { "ProgressLeftValue", "ProgressRightText" }, changed);
            Assert.Equal(45, viewModel.ProgressLeftValue);
            Assert.Equal("Testing 1000 Hz ...", viewModel.ProgressRightText);
        }
    }
}
