/*
 * Checks that TympanometryConverter.Convert keeps an ear only when its admittance values pair one
 * for one with its pressures, and that it gives a reason for each ear it drops.
 */
using System.Linq;
using ZalneLor;
using Xunit;

namespace RenriNix.Tests
{
    public class TympanometryConverterTests
    {
        [Fact]
        public void TheRawCurveIsPublishedOnlyWhereItLinesUpWithThePressures()
        {
            // Left has 3 pressures and 3 raw admittances but only 2 compensated values, so its
            // points come from the raw curve. Right has 4 admittances against 3 pressures and is
            // dropped.
            var result = TympanometryConverter.Convert(@"{
                ""left"":{""gauge_pressure_dapa"":[-200,0,200],""admittance_mmho"":[0.9,1.6,0.9],""admittance_mmho_meatus_compensated"":[0.0,0.7]},
                ""right"":{""gauge_pressure_dapa"":[-200,0,200],""admittance_mmho"":[1.0,1.3,1.0,2.5]}}", "Tympanometry");

            var left = result.Ears.Single();
            Assert.False(left.CurveIsCompensated);
            Assert.Equal(new[] { 0.9, 1.6, 0.9 }, left.Points.Select(p => p.AdmittanceMmho));
            Assert.Equal("The right ear's tympanogram has 4 admittance values against 3 pressures.", result.Reason);
        }
    }
}
