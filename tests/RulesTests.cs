/*
 * Checks the MySettings defaults and Calculations.Activity without a detector. Activity takes the
 * measured value, the density, and the Cs-137 and K-40 rates in cps, as the expected values use
 * them.
 */
using System;
using System.Collections.Generic;

using Instrument;
using Xunit;

namespace Tests
{
    public class RulesTests
    {
        /// <summary>
        /// Unit efficiencies leave the rates unscaled; the K-to-Cs factor of 0.5 appears in the
        /// spill-over term below.
        /// </summary>
        private static readonly Dictionary<Ajustments, double> Adjust = new Dictionary<Ajustments, double>
                                                                        {
                                                                            {Ajustments.AdjEffCs, 1},
                                                                            {Ajustments.AdjEffK, 1},
                                                                            {Ajustments.AdjInflKtoCs, 0.5},
                                                                        };

        [Fact]
        public void SettingsStartAtTheDefaultsWithNoBackground()
        {
            var settings = new MySettings(false);
            Assert.Equal(400, settings.WindowLoCs);
            Assert.Equal(800, settings.WindowHiCs);
            Assert.Equal(1200, settings.WindowLoK);
            Assert.Equal(1600, settings.WindowHiK);
            Assert.Equal(5400u, settings.ScreeningTime);
            Assert.False(settings.IsBkgMeasured());

            settings.StoreBackground(5400, 3, 4, new uint[64]);
            Assert.True(settings.IsBkgMeasured());
            // The first stored background leaves PreviousBkgValue at -1.
            Assert.Equal(-1, settings.PreviousBkgValue);
        }

        [Fact]
        public void PotassiumSpillOverIsSubtractedOnlyWhenAllowed()
        {
            var settings = new MySettings(false);
            settings.StoreBackground(5400, 3, 4, null);
            var without = new Calculations(settings, Adjust);
            // Each Calculations is built after its setting, so without keeps the flag off.
            settings.AllowKInfluance = true;
            var with = new Calculations(settings, Adjust);

            var netCs = 20 - Math.Exp(2 * -0.043) * 3;
            var netK = 30 - Math.Exp(2 * 0.117) * 4;
            Assert.Equal(netCs / (2 * 0.00323), without.Activity(MeasValue.MeasValueCs137, 2, 20, 30), 6);
            // At density 2 the spill-over share is (-0.0012 × 2 + 0.9735) × 0.5 = 0.48555 of the
            // net K-40 rate.
            Assert.Equal((netCs - (-0.0012 * 2 + 0.9735) * 0.5 * netK) / (2 * 0.00323), with.Activity(MeasValue.MeasValueCs137, 2, 20, 30), 6);
            Assert.Equal(netK / (2 * 0.000124), with.Activity(MeasValue.MeasValueK40, 2, 20, 30), 6);
        }

        [Fact]
        public void NetRatesAreClampedAtZero()
        {
            var settings = new MySettings(false) {AllowKInfluance = true};
            settings.StoreBackground(5400, 3, 4, null);
            var calculations = new Calculations(settings, Adjust);

            // Rates of 1 and 2 cps lie below the weighted backgrounds of 3 × exp(-0.043) ≈ 2.87
            // and 4 × exp(0.117) ≈ 4.5, so both activities are 0.
            Assert.Equal(0, calculations.Activity(MeasValue.MeasValueCs137, 1, 1, 2));
            Assert.Equal(0, calculations.Activity(MeasValue.MeasValueK40, 1, 1, 2));
            // A potassium rate below its background takes nothing from the caesium rate.
            Assert.Equal((20 - Math.Exp(-0.043) * 3) / 0.00323, calculations.Activity(MeasValue.MeasValueCs137, 1, 20, 2), 6);
        }
    }
}
