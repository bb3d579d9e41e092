/*
 * A mutable two-dimensional point whose ToString prints "(X, Y)".
 */
namespace Dorlavex
{
    public class Point2D
    {
        public double X { get; set; }

        public double Y { get; set; }

        /// <inheritdoc />
        public override string ToString() => $"({X}, {Y})";
    }
}
