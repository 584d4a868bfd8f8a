using System.Text;

namespace GaldaVio.Windows;

internal sealed partial class AnnotationEditorForm
{
    private readonly partial struct CanvasPresentationGeometry : IEquatable<CanvasPresentationGeometry>
    {
        /// <summary>
        /// Writes the six properties as "Name = value" pairs joined by commas; returning true tells
        /// the caller that members were written.
        /// </summary>
        private bool PrintMembers(StringBuilder builder)
        {
            builder.Append("OutputWidth = ");
            builder.Append(OutputWidth.ToString());
            builder.Append(", OutputHeight = ");
            builder.Append(OutputHeight.ToString());
            builder.Append(", ContentWidth = ");
            builder.Append(ContentWidth.ToString());
            builder.Append(", ContentHeight = ");
            builder.Append(ContentHeight.ToString());
            builder.Append(", ContentLeft = ");
            builder.Append(ContentLeft.ToString());
            builder.Append(", ContentTop = ");
            builder.Append(ContentTop.ToString());
            return true;
        }

        public static bool operator !=(CanvasPresentationGeometry left, CanvasPresentationGeometry right) => !(left == right);

        public static bool operator ==(CanvasPresentationGeometry left, CanvasPresentationGeometry right) => left.Equals(right);

        /// <summary>
        /// Folds the six backing fields in the order Equals compares them, so equal values always
        /// hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            // The default double comparer counts NaN as equal to NaN, unlike ==, so a geometry
            // holding NaN still equals its copy.
            var comparer = EqualityComparer<double>.Default;
            int hash = comparer.GetHashCode(hpp);
            hash = (hash * -1521134295) + comparer.GetHashCode(hpq);
            hash = (hash * -1521134295) + comparer.GetHashCode(hpr);
            hash = (hash * -1521134295) + comparer.GetHashCode(hps);
            hash = (hash * -1521134295) + comparer.GetHashCode(hpt);
            hash = (hash * -1521134295) + comparer.GetHashCode(hpu);
            return hash;
        }

        public override bool Equals(object obj) => obj is CanvasPresentationGeometry other && Equals(other);

        /// <summary>
        /// Compares all six fields; two geometries are equal only when every field matches exactly,
        /// with no tolerance.
        /// </summary>
        public bool Equals(CanvasPresentationGeometry other)
        {
            var comparer = EqualityComparer<double>.Default;
            return comparer.Equals(hpp, other.hpp)
                && comparer.Equals(hpq, other.hpq)
                && comparer.Equals(hpr, other.hpr)
                && comparer.Equals(hps, other.hps)
                && comparer.Equals(hpt, other.hpt)
                && comparer.Equals(hpu, other.hpu);
        }

        /// <summary>
        /// Returns the six properties in the order of PrintMembers.
        /// </summary>
        public void Deconstruct(
            out double OutputWidth,
            out double OutputHeight,
            out double ContentWidth,
            out double ContentHeight,
            out double ContentLeft,
            out double ContentTop)
        {
            OutputWidth = this.OutputWidth;
            OutputHeight = this.OutputHeight;
            ContentWidth = this.ContentWidth;
            ContentHeight = this.ContentHeight;
            ContentLeft = this.ContentLeft;
            ContentTop = this.ContentTop;
        }
    }
}
