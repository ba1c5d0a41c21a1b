/*
 * Stores a weight in one of the WeightUnit units together with its kilogram figure. ValueKg is
 * derived only when Update runs, so call Update after changing Value or Unit.
 */
namespace Plugin.Common
{
    /// <summary>
    /// A weight in its own unit and in kg. It is kept XML-serialized in a weight's "_raw" column.
    /// </summary>
    public class Weight
    {
        public WeightUnit Unit { get; set; }

        public double Value { get; set; }

        public double ValueKg { get; set; }

        public void Update(bool valueChanged, bool unitChanged)
        {
            // With both flags false, ValueKg is left as it was, even if Value or Unit changed.
            if (valueChanged == false && unitChanged == false)
            {
                return;
            }

            // KG, and any unit not listed, keeps factor 1. For example, 750 G gives 750 * 0.001 =
            // 0.75 kg, and 2 LB gives 0.90718474 kg.
            double factor = 1;
            switch (Unit)
            {
                case WeightUnit.G:
                    factor = 0.001;
                    break;
                case WeightUnit.MG:
                    factor = 0.000001;
                    break;
                case WeightUnit.T:
                    factor = 1000;
                    break;
                case WeightUnit.LB:
                    factor = 0.45359237;
                    break;
                case WeightUnit.OZ:
                    factor = 0.028349523125;
                    break;
            }
            ValueKg = Value * factor;
        }
    }
}
