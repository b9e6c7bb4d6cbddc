/*
 * Carries source text and an integer position for a code completion request.
 */
namespace Mosaik.Helpers
{
    public class CodeCompletionRequest
    {
        public string Code { get; set; }
        public int Position { get; set; }
    }
}
