/*
 * Turns count rates in the Cs-137 and K-40 energy windows into an activity value. Activity
 * subtracts a density-scaled background from the window rate, can also take part of the K-40 rate
 * off the Cs-137 rate, and divides by a density-scaled detection efficiency. Coefficients are
 * copied from MySettings once, while the three adjustment factors are looked up on every call.
 */
using System;
using System.Collections.Generic;

namespace Instrument
{
    public enum Ajustments
    {
        AdjEffCs, AdjEffK, AdjInflKtoCs,
    }

    public class Calculations
    {
        private bool AllowKInfluance { get;set; }
        private double InfluenceCoeffK1 { get;set; }
        private double InfluenceCoeffK2 { get; set; }
        private double ShieldingFactorCs { get; set; }
        private double ShieldingFactorK { get; set; }
        private double DetectionEfficiencyCs { get; set; }
        private double DetectionEfficiencyK { get; set; }
        private double BkgCpsCs { get; set; }
        private double BkgCpsK { get; set; }

        /// <summary>
        /// The same dictionary as Detector.AdjustValues, which ReadParams fills in place, so
        /// sensitivities read later apply here without a new Calculations.
        /// </summary>
        private readonly Dictionary<Ajustments, double> _adjust;

        public Calculations(MySettings mySettings, Dictionary<Ajustments, double> adjust)
        {
            AllowKInfluance = mySettings.AllowKInfluance;
            InfluenceCoeffK1 = mySettings.InfluenceCoeffK1;
            InfluenceCoeffK2 = mySettings.InfluenceCoeffK2;
            ShieldingFactorCs = mySettings.ShieldingFactorCs;
            ShieldingFactorK = mySettings.ShieldingFactorK;
            DetectionEfficiencyCs = mySettings.DetectionEfficiencyCs;
            DetectionEfficiencyK = mySettings.DetectionEfficiencyK;
            BkgCpsCs = mySettings.BkgValueCs;
            BkgCpsK = mySettings.BkgValueK;

            _adjust = adjust;
        }

        /// <summary>
        /// Linear in density: density 1.0, DetectionEfficiencyCs 0.00323 and adjustment 1 give
        /// 0.00323.
        /// </summary>
        private double DetectionEfficiency(MeasValue type, double density)
        {
            switch (type)
            {
            case MeasValue.MeasValueCs137:
                return density*DetectionEfficiencyCs * _adjust[Ajustments.AdjEffCs] ;
            case MeasValue.MeasValueK40:
                return density*DetectionEfficiencyK * _adjust[Ajustments.AdjEffK];

            default:
                throw new NotImplementedException();
            }
        }

        private double ShieldingFactor(MeasValue type, double density)
        {
            switch (type)
            {
            case MeasValue.MeasValueCs137:
                return Math.Exp(density * ShieldingFactorCs);
            case MeasValue.MeasValueK40:
                return Math.Exp(density * ShieldingFactorK);

            default:
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Only K-40 yields a coefficient, the factor by which the K-40 net rate is taken off the
        /// Cs-137 rate; it is 0 unless AllowKInfluance is set. With density 1.0, K1 -0.0012, K2
        /// 0.9735 and adjustment 1 it is 0.9723.
        /// </summary>
        private double InfluenceCoeff(MeasValue type, double density)
        {
            switch (type)
            {
            case MeasValue.MeasValueCs137:
                break;
            case MeasValue.MeasValueK40:
            {
                if (!AllowKInfluance)
                    return 0.0;
                return (InfluenceCoeffK1*density + InfluenceCoeffK2) * _adjust[Ajustments.AdjInflKtoCs];
            }
            default:
                throw new NotImplementedException();
            }

            throw new NotImplementedException();
        }

        private double CpsForActivity(MeasValue type, double density, double cpsCs, double cpsK)
        {
            double cps = 0;
            switch (type)
            {
            case MeasValue.MeasValueCs137:
                // The recursive call gives the K-40 net rate, ignoring its cpsCs argument. Example
                // at density 1.0 with influence on: cpsK 10, BkgCpsK 1 and ShieldingFactorK 0.117
                // give 10 - 1.124 = 8.876, so about 8.63 cps is taken off.
                cps = cpsCs - ShieldingFactor(type, density) * BkgCpsCs
                      - InfluenceCoeff(MeasValue.MeasValueK40, density) * CpsForActivity(MeasValue.MeasValueK40, density, 0, cpsK);
                break;
            case MeasValue.MeasValueK40:
                cps = cpsK - ShieldingFactor(type, density) * BkgCpsK;
                break;
            default:
                throw new NotImplementedException();
            }

            // A net rate pushed below zero, e.g. by background above the measured rate, is clamped
            // to 0 before it reaches the activity.
            if (cps < 0)
                cps = 0;

            return cps;
        }

        public double Activity(MeasValue type, double density, double cpsCs, double cpsK)
        {
            // Example: a net rate of 3.23 cps at density 1.0 with efficiency 0.00323 gives 1000.
            return CpsForActivity(type, density, cpsCs, cpsK) / DetectionEfficiency(type, density);
        }
    }
}
