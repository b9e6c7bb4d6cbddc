using Tesserae;
using UID;

namespace Mosaik.Schema
{
    /// <summary>A custom API endpoint: C# code the server runs at /api/cce/run/{EndpointPath}.</summary>
    public class CodeEndpoint
    {
        public UID128 UID { get; set; }

        public string EndpointPath { get; set; }

        public string Code { get; set; }

        public bool SuccessfullyPrecompiled { get; set; }

        public bool AdminOnly { get; set; }

        public bool AllowUnauthenticatedAccess { get; set; }

        public bool UseSimpleInterface { get; set; }

        public uint CacheDurationInSeconds { get; set; }

        public bool RunSyncWithRequest { get; set; }
    }

    /// <summary>A compiler message with its place in the code (0-based lines and characters).</summary>
    public class CompileError
    {
        public string Message { get; set; }

        public CompileErrorLocation Location { get; set; } = new CompileErrorLocation();

        public override string ToString() => $"({Location?.Start?.Line + 1},{Location?.Start?.Character + 1}): {Message}";
    }

    public class CompileErrorLocation
    {
        public CompileErrorPosition Start { get; set; } = new CompileErrorPosition();

        public CompileErrorPosition End { get; set; } = new CompileErrorPosition();
    }

    public class CompileErrorPosition
    {
        public int Line { get; set; }

        public int Character { get; set; }
    }

    /// <summary>The outcome of running code: its result (text or object) or the compile errors.</summary>
    public class CodeExecutionResult
    {
        public bool Success { get; set; }

        public object Result { get; set; }

        public ReadOnlyArray<CompileError> Errors { get; set; }
    }
}
