/*
 * Exercises Scale's tare, validity and CanAddItem rules on a bare Scale object, with no port or
 * manager.
 */
using BriviTia.Business;
using Xunit;

namespace BriviTia.Tests
{
    public class ScaleRuleTests
    {
        [Fact]
        public void DoTare_ManualValueOnlyAtZero_ElseTareRisesToWeight()
        {
            var scale = new Scale();
            // A manual tare is taken while Weight is 0, and the display then shows it as a
            // negative weight.
            Assert.True(scale.DoTare(0.2));
            Assert.Equal(0.2, scale.Tare);
            Assert.Equal(-0.2, scale.DisplayWeight);

            scale.Weight = 1.0;
            // Once there is a weight, the passed value is ignored and the tare rises to the
            // weight, 1.0.
            Assert.True(scale.DoTare(0.3));
            Assert.Equal(1.0, scale.Tare);
            Assert.Equal(0, scale.DisplayWeight);

            // Taring again at the same weight returns false and leaves the tare unchanged.
            Assert.False(scale.DoTare());
            Assert.Equal(1.0, scale.Tare);

            scale.Weight = 0.5;
            // A weight below the 1.0 tare is invalid; 1.5, above it, is valid.
            Assert.False(scale.WeightIsValid);
            scale.Weight = 1.5;
            Assert.True(scale.WeightIsValid);
        }

        [Fact]
        public void ClearTare_DropsTareAndNotifiesWeight()
        {
            var scale = new Scale();
            scale.Weight = 1.5;
            scale.DoTare();
            string changed = null;
            scale.PropertyChanged += (sender, e) => changed = e.PropertyName;

            Assert.True(scale.ClearTare());
            Assert.Equal(0, scale.Tare);
            Assert.Equal(scale.Weight, scale.DisplayWeight);
            // ClearTare's last notification is for Weight, so bound displays redraw the shown
            // weight.
            Assert.Equal("Weight", changed);

            scale.Weight = 1.0;
            scale.DoTare();
            scale.Weight = 1.5;
            Assert.True(scale.ClearTare());
            Assert.Equal(1.5, scale.DisplayWeight);
        }

        [Fact]
        public void CanAddItem_SetAgainAfterAChangeOfPrecision()
        {
            var scale = new Scale();
            scale.Weight = 1.0;
            scale.CanAddItem = false;
            scale.LastRegisteredWeight = 1.0;

            // Each reading is set twice; a 0.003 move from the registered 1.0 leaves CanAddItem
            // false, while 0.01 sets it again.
            scale.Weight = 1.003;
            scale.Weight = 1.003;
            Assert.False(scale.CanAddItem);

            scale.Weight = 1.01;
            scale.Weight = 1.01;
            Assert.True(scale.CanAddItem);
        }
    }
}
