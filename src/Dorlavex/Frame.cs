/*
 * Holds one tracked frame as an immutable snapshot: frame number, timestamp, 2D points, rotation
 * about three axes, scale, 2D translation and named optical points, all set once in the
 * constructor. Equality and hashing use only Number and Timestamp, so two frames with the same
 * pair compare equal even when their points differ.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Dorlavex
{
    public readonly struct Frame
    {
        
        public int Number { get; }

        public long Timestamp { get; }

        /// <summary>
        /// Points and OpticalPoints keep the list references passed to the constructor.
        /// </summary>
        public IReadOnlyList<Point2D> Points { get; }


        public double XRotation { get; }

        public double YRotation { get; }

        public double ZRotation { get; }

        public double Scale { get; }

        public double XTranslation { get; }

        public double YTranslation { get; }

        public IReadOnlyList<OpticalPointData> OpticalPoints { get; }

        public Frame(
            int number,
            long timestamp,
            IReadOnlyList<Point2D> points,
            double xRotation,
            double yRotation,
            double zRotation,
            double scale,
            double xTranslation,
            double yTranslation,
            IReadOnlyList<OpticalPointData> opticalPoints)
        {
            Number = number;
            Timestamp = timestamp;
            Points = points;
            XRotation = xRotation;
            YRotation = yRotation;
            ZRotation = zRotation;
            Scale = scale;
            XTranslation = xTranslation;
            YTranslation = yTranslation;
            OpticalPoints = opticalPoints;
        }

        /// <inheritdoc />
        public override string ToString()
        {
            // Builds text like "#: 3" with the number padded to eight characters, a time line,
            // then each point's ToString on its own tab-indented line, separated by commas, inside
            // brackets.
            return new StringBuilder()
                .Append("#: ").AppendLine(Number.ToString().PadRight(8))
                .Append("Time: ").AppendLine(Timestamp.ToString())
                .AppendLine("Data: [")
                .Append("\t")  
                .AppendLine(string.Join(",\r\n\t", Points.Select(point => point.ToString())))
                .AppendLine("]")
                .ToString();
        }

        /// <inheritdoc />
        public override bool Equals(object obj) => obj is Frame other && other.Timestamp == Timestamp && other.Number == Number;

        /// <inheritdoc />
        public override int GetHashCode() => (Number ^ Timestamp).GetHashCode();

        /// <summary>
        /// Delegates to Equals, so == compares only Number and Timestamp; for Number 3 and
        /// Timestamp 5 the hash input is the long 6 (3 XOR 5).
        /// </summary>
        public static bool operator ==(Frame left, Frame right) => left.Equals(right);

        public static bool operator !=(Frame left, Frame right) => !left.Equals(right);
    
    }
}
