/*
 * Defines row shapes written with CsvHelper, where each Name attribute sets a column header and
 * Number holds the frame index shared by every table. RandomData carries four unlabeled string
 * cells for free-form rows.
 */
using CsvHelper.Configuration.Attributes;

namespace MisaDex.Costura.DataClasses
{
    public class FrameData
    {
        [Name("Frame")]
        public int Number { get; set; }
        [Name("X Pixels")]
        public double X { get; set; }

        [Name("Y Pixels")]
        public double Y { get; set; }
    }

    public class OpticalFrameData
    {
        [Name("Frame")]
        public int Number { get; set; }

        public string Name { get; set; }

        [Name("X Pixels")]
        public double X { get; set; }

        [Name("Y Pixels")]
        public double Y { get; set; }
    }

    public class RotationData
    {
        [Name("Frame")]
        public int Number { get; set; }

        [Name("X Rot")]
        public double X { get; set; }

        [Name("Y Rot")]
        public double Y { get; set; }

        [Name("Z Rot")]
        public double Z { get; set; }

    }

    public class ScaleData
    {
        [Name("Frame")]
        public int Number { get; set; }

        [Name("Scale")]
        public double Scale { get; set; }
    }

    public class MaskData
    {
        [Name("Frame")]
        public int Number { get; set; }

        /// <summary>
        /// This header uses lowercase "pixels", unlike the "X Pixels" header in FrameData.
        /// </summary>
        [Name("X pixels")]
        public double X { get; set; }

        [Name("Y pixels")]
        public double Y { get; set; }
    }

    /// <summary>
    /// Has no Name attributes; unset properties are written as empty cells, so a row with only
    /// String2 and String3 starts with one empty field.
    /// </summary>
    public class RandomData
    {
        public string String1 { get; set; }

        public string String2 { get; set; }

        public string String3 { get; set; }
        public string String4 { get; set; }
    }
}
