/*
 * Builds DocumentClassifierInfo instances for two sources, a trained index and a classifier test
 * run. Each pairs a lazily built request with a function that turns the label keys it is given
 * into a key-to-label dictionary.
 */
using System.Linq;
using System.Threading.Tasks;
using Mosaik.API;
using Mosaik.Helpers;
using UID;

namespace Mosaik.Settings
{
    public static class DocumentClassifierInfo
    {
        /// <summary>
        /// Label text comes from the LabelField of the style for labelNodeType. The style is looked
        /// up once here and captured by the lambda.
        /// </summary>
        public static DocumentClassifierInfo<UID128> ForIndex(UID64 indexUID, string labelNodeType)
        {
            var view = NodeRenderer.GetStyle(labelNodeType);
            return new(
                getRequest: () => REQ.New("index", "train", (string)indexUID, "info"),
                getLabelsMap: uids => Aggregated.GetMultipleNodeLabelsAsync(uids.ToArray(), view.LabelField, true)
            );
        }

        public static DocumentClassifierInfo<string> ForTrainingModel(UID128 trainingUID, UID128 testUID)
        {
            return new(
                getRequest: () => REQ.New("training", "classifier", "test", "output", (string)trainingUID, (string)testUID, "results"),
                getLabelsMap: labels => Task.FromResult(labels.ToDictionary(label => label, label => label))
            );
        }
    }
}
