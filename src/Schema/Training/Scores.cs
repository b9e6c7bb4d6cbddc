using System;
using System.Collections.Generic;

namespace Mosaik.GraphDB.Training
{
    /// <summary>A classifier's scores on its training and its test data.</summary>
    public class TrainTestScores<TLabel>
    {
        public ModelScores<TLabel> Train { get; set; } = new ModelScores<TLabel>();

        public ModelScores<TLabel> Test { get; set; } = new ModelScores<TLabel>();
    }

    /// <summary>
    /// A classifier's scores on one data set: how often each label is predicted for each true label
    /// (LabelsOverlap), F1 and precision/recall against the decision threshold, in total and per label.
    /// </summary>
    public class ModelScores<TLabel>
    {
        public Overlap LabelsOverlap { get; set; } = new Overlap();

        public F1 MacroF1 { get; set; } = new F1();

        public Dictionary<TLabel, F1> F1perLabel { get; set; } = new Dictionary<TLabel, F1>();

        public PR MacroPR { get; set; } = new PR();

        public Dictionary<TLabel, PR> PRperLabel { get; set; } = new Dictionary<TLabel, PR>();

        /// <summary>Values[i][j]: share of items labelled Labels[i] that were predicted as Labels[j].</summary>
        public class Overlap
        {
            public TLabel[] Labels { get; set; } = Array.Empty<TLabel>();

            public double[][] Values { get; set; } = Array.Empty<double[]>();
        }

        /// <summary>F1 at each threshold (Cutoffs[i] ↔ F1s[i]), with a text per point.</summary>
        public class F1
        {
            public float[] Cutoffs { get; set; } = Array.Empty<float>();

            public float[] F1s { get; set; } = Array.Empty<float>();

            public string[] Text { get; set; } = Array.Empty<string>();
        }

        /// <summary>Precision against recall, one point per threshold, with a text per point.</summary>
        public class PR
        {
            public float[] Recalls { get; set; } = Array.Empty<float>();

            public float[] Precisions { get; set; } = Array.Empty<float>();

            public string[] Text { get; set; } = Array.Empty<string>();
        }
    }
}
