/*
 * Gives CanvasPresentationGeometry the value behaviour of a record: a comma-separated text form of
 * its six measurements, equality and hashing over the six backing doubles, and deconstruction into
 * six outputs. == and != route through Equals, and GetHashCode folds the same fields in the same
 * order, so values that compare equal also hash equal.
 */
using System.Text;

namespace GaldaVio.Windows;

internal sealed partial class AnnotationEditorForm
{
    private readonly partial struct CanvasPresentationGeometry : IEquatable<CanvasPresentationGeometry>
    {
        /// <summary>
        /// Appends the six values as Name = value pairs separated by commas, each formatted by
        /// double.ToString under the current culture; no braces or type name are written here, and
        /// the true result reports that members were appended.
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

        public override int GetHashCode()
        {
            // Starts from the first field's hash, then for each further field multiplies the
            // running value by a fixed constant before adding that field's hash, so the field
            // order affects the result.
            var comparer = EqualityComparer<double>.Default;
            int hash = comparer.GetHashCode(_outputWidth);
            hash = (hash * -1521134295) + comparer.GetHashCode(_outputHeight);
            hash = (hash * -1521134295) + comparer.GetHashCode(_contentWidth);
            hash = (hash * -1521134295) + comparer.GetHashCode(_contentHeight);
            hash = (hash * -1521134295) + comparer.GetHashCode(_contentLeft);
            hash = (hash * -1521134295) + comparer.GetHashCode(_contentTop);
            return hash;
        }

        public override bool Equals(object obj) => obj is CanvasPresentationGeometry other && Equals(other);

        public bool Equals(CanvasPresentationGeometry other)
        {
            // EqualityComparer<double>.Default uses double.Equals, so two NaN fields count as
            // equal here even though == on doubles would say they differ.
            var comparer = EqualityComparer<double>.Default;
            return comparer.Equals(_outputWidth, other._outputWidth)
                && comparer.Equals(_outputHeight, other._outputHeight)
                && comparer.Equals(_contentWidth, other._contentWidth)
                && comparer.Equals(_contentHeight, other._contentHeight)
                && comparer.Equals(_contentLeft, other._contentLeft)
                && comparer.Equals(_contentTop, other._contentTop);
        }

        public void Deconstruct(
            out double OutputWidth,
            out double OutputHeight,
            out double ContentWidth,
            out double ContentHeight,
            out double ContentLeft,
            out double ContentTop)
        {
            // The out parameters share the property names, so this. is needed to read the
            // properties rather than assign a parameter to itself.
            OutputWidth = this.OutputWidth;
            OutputHeight = this.OutputHeight;
            ContentWidth = this.ContentWidth;
            ContentHeight = this.ContentHeight;
            ContentLeft = this.ContentLeft;
            ContentTop = this.ContentTop;
        }
    }
}
