/*
 * Checks that PureToneConverter.Convert turns saved pure-tone JSON into an export of tone,
 * uncomfortable-level and most-comfortable-level curves, or refuses it with a reason a person can
 * read. The tests pass JSON strings straight in and inspect CanSend, Reason and the export's
 * curves and points. They cover the mapping of ear and conduction, the response and masking of
 * each point, and how dropped curves and points are reported.
 */
using System.Linq;
using ZalneLor;
using Xunit;

namespace RenriNix.Tests
{
    public class PureToneConverterTests
    {
        [Fact]
        public void CurvesTakeTheirKindEarAndConduction()
        {
            // Sides 0, 1 and 2 give left, right and binaural. With no conduction field a curve is
            // air conduction, except that the Insert transducer gives an insert phone. The values
            // bone and soundfield pick bone and free field, and kind moves a curve into the UCL or
            // MCL list, matched here in upper and in lower case.
            var result = PureToneConverter.Convert(@"{""device_model"":""KW"",""serial"":""S-1"",""calibration_date"":""2026-01-15"",""curves"":[
                {""side"":0,""transducer"":""SupraAural"",""points"":[{""frequency_hz"":1000,""level_db_hl"":20}]},
                {""side"":1,""conduction"":""bone"",""transducer"":""BoneMastoid"",""points"":[{""frequency_hz"":2000,""level_db_hl"":30}]},
                {""side"":2,""transducer"":""Insert"",""points"":[{""frequency_hz"":500,""level_db_hl"":10}]},
                {""side"":0,""conduction"":""soundfield"",""points"":[{""frequency_hz"":4000,""level_db_hl"":40}]},
                {""kind"":""UCL"",""side"":1,""points"":[{""frequency_hz"":1000,""level_db_hl"":100}]},
                {""kind"":""mcl"",""side"":0,""points"":[{""frequency_hz"":1000,""level_db_hl"":60}]}]}", "Audiogram");

            Assert.True(result.CanSend);
            Assert.Null(result.Reason);
            // Tone curves keep their input order, and the UCL and MCL curves are not in this list.
            Assert.Equal(new[] { SignalOutput.AirConductorLeft, SignalOutput.BoneConductorRight, SignalOutput.InsertPhoneBinaural, SignalOutput.FreeFieldLeft },
                         result.Export.ToneCurves.Select(c => c.SignalOutput).ToArray());
            Assert.Equal(SignalOutput.AirConductorRight, result.Export.UncomfortableLevelCurves.Single().SignalOutput);
            Assert.Equal(60, result.Export.MostComfortableLevelCurves.Single().Points.Single().LevelDbHl);
            Assert.Equal("S-1", result.Export.AudiometerSerialNumber);
            // calibration_date "2026-01-15" is parsed into LastCalibration, which is checked here
            // only by its year.
            Assert.Equal(2026, result.Export.LastCalibration.Value.Year);
        }

        [Fact]
        public void PointsKeepTheirResponseAndTheMaskingTheTestWasSetTo()
        {
            // The four points are a plain point, a no_response point with a masking level, an
            // always_response point marked masked but with no level, and a point with an unknown
            // response.
            var points = PureToneConverter.Convert(@"{""curves"":[{""side"":0,""points"":[
                {""frequency_hz"":500,""level_db_hl"":15},
                {""frequency_hz"":1000,""level_db_hl"":90,""response"":""no_response"",""masked"":true,""masking_level_db_hl"":55},
                {""frequency_hz"":2000,""level_db_hl"":30,""response"":""always_response"",""masked"":true},
                {""frequency_hz"":4000,""level_db_hl"":35,""response"":""odd"",""masked"":false}]}]}", null).Export.ToneCurves.Single().Points;

            // "odd" is not a known response, so the point gets PointStatus.Unknown and is kept.
            Assert.Equal(new[] { PointStatus.Normal, PointStatus.NoResponse, PointStatus.AlwaysResponse, PointStatus.Unknown }, points.Select(p => p.Status).ToArray());
            // MaskedAsRecorded repeats the masked field as given, and is null where the field is
            // absent.
            Assert.Equal(new bool?[] { null, true, true, false }, points.Select(p => p.MaskedAsRecorded));
            // Masked is true only for the second point, which is marked masked and has a masking
            // level; the third is marked masked with no level and gives false.
            Assert.Equal(new[] { false, true, false, false }, points.Select(p => p.Masked));
            Assert.Equal(55, points[1].MaskingLevelDbHl);
            Assert.Equal(new double?[] { null, 55, null, null }, points.Select(p => p.MaskingLevelAsRecordedDbHl));
        }

        [Fact]
        public void UnusableDataIsRefusedWithAReason()
        {
            // Input of only whitespace counts as no data; malformed JSON, and a curves value that
            // is not an array, each give their own reason.
            Assert.Equal("This test has no saved data.", PureToneConverter.Convert(" ", null).Reason);
            Assert.Equal("BelvaDex's saved data for this test could not be read.", PureToneConverter.Convert("{not json", null).Reason);
            Assert.Equal("This test has no pure-tone results saved.", PureToneConverter.Convert(@"{""curves"":""none""}", null).Reason);

            // Side 5 is no ear, so that curve is dropped; the other curve's only point has no
            // level and is dropped too, which leaves nothing to send.
            var refused = PureToneConverter.Convert(@"{""curves"":[{""side"":5,""points"":[]},{""side"":1,""points"":[{""frequency_hz"":1000}]}]}", null);
            Assert.False(refused.CanSend);
            // Each dropped item adds one sentence, joined to the others with a space: first the
            // sentence for the curve, then the one for the point.
            Assert.Equal("One pure-tone curve has no valid ear recorded and was not sent. One pure-tone point has no frequency or level recorded and was not sent.", refused.Reason);

            var partly = PureToneConverter.Convert(@"{""curves"":[{""side"":1,""points"":[{""frequency_hz"":1000},{""frequency_hz"":2000,""level_db_hl"":5}]}]}", null);
            // One good point is enough to send, and Reason still reports the point that was
            // dropped.
            Assert.True(partly.CanSend);
            Assert.Equal("One pure-tone point has no frequency or level recorded and was not sent.", partly.Reason);
        }
    }
}
