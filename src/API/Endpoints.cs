/*
 * Client calls for code endpoints: listing, reading, deleting and creating them, checking their
 * code for compile errors, and running them. Each method builds one request with REQ.New. The
 * wrappers that read collections replace null answers and null arrays with empty ones, so callers
 * never see a null collection. CreateCodeEndpointAsync packs its arguments into a
 * CreateEndpointRequest body, and CallAsync hands its progress callback and cancellation token to
 * the request before posting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Mosaik.Helpers;
using Mosaik.Schema;
using Tesserae;
using UID;

namespace Mosaik.API
{
    public static class Endpoints
    {
        public sealed class EndpointsList
        {
            /// <summary>
            /// Starts empty so a freshly built list is never null; List also replaces a null array
            /// that the answer left.
            /// </summary>
            public CodeEndpoint[] Endpoints { get; set; } = new CodeEndpoint[0];
        }

        /// <summary>The outcome of saving an endpoint: whether its code compiled, and the errors if not.</summary>
        public sealed class CreateEndpointResult
        {
            public bool Success { get; set; }
            public CompileError[] Errors { get; set; } = new CompileError[0];
        }

        /// <summary>What is sent to create an endpoint.</summary>
        public sealed class CreateEndpointRequest
        {
            public bool AdminOnly { get; set; }
            /// <summary>
            /// Unsigned, so a negative cache duration cannot be sent.
            /// </summary>
            public uint CacheDurationInSeconds { get; set; }
            public string EndpointPath { get; set; }
            public bool UseSimpleInterface { get; set; }
            public string Code { get; set; }
            public bool AllowUnauthenticatedAccess { get; set; }
            public bool RunSyncWithRequest { get; set; }
        }

        public static async Task<EndpointsList> List()
        {
            var list = await REQ.New("endpoints").GetAsync<EndpointsList>() ?? new EndpointsList();
            // Replaces a null array left by the answer with an empty one.
            list.Endpoints = list.Endpoints ?? new CodeEndpoint[0];
            return list;
        }

        public static Task<CodeEndpoint> Get(UID128 uid)
        {
            return REQ.New("endpoints", uid).GetAsync<CodeEndpoint>();
        }

        public static Task Delete(UID128 uid)
        {
            return REQ.New("endpoints", uid).DeleteAsync();
        }

        public static async Task<CreateEndpointResult> CreateCodeEndpointAsync(bool adminOnly, uint cacheDurationSeconds, string endpointPath, bool useSimpleInterface, string code, bool allowUnauthenticatedAccess, bool runSyncWithRequest)
        {
            var request = new CreateEndpointRequest
            {
                AdminOnly = adminOnly,
                CacheDurationInSeconds = cacheDurationSeconds,
                EndpointPath = endpointPath,
                UseSimpleInterface = useSimpleInterface,
                Code = code,
                AllowUnauthenticatedAccess = allowUnauthenticatedAccess,
                RunSyncWithRequest = runSyncWithRequest,
            };
            // A null answer yields a result with Success false, because bool defaults to false,
            // and with no errors.
            var result = await REQ.New("endpoints", "create").WithBody(request).PostAsync<CreateEndpointResult>() ?? new CreateEndpointResult();
            result.Errors = result.Errors ?? new CompileError[0];
            return result;
        }

        public static async Task<ReadOnlyArray<CompileError>> GetErrors(string code, bool useSimpleInterface)
        {
            // The code is sent as the raw string body, with null sent as empty text, and this
            // check skips the progress bar.
            var errors = await REQ.New("endpoints", "geterrors").WithParameter("useSimpleInterface", useSimpleInterface.ToString()).WithStringBody(code ?? "").WithoutProgressBar().PostAsync<CompileError[]>();
            return new ReadOnlyArray<CompileError>(errors ?? new CompileError[0]);
        }

        /// <summary>POSTs the body to the endpoint and returns its answer (as text when T is string).</summary>
        public static Task<T> CallAsync<T>(string endpointPath, string body, Action<string> onProgress, CancellationToken cancellationToken = default)
        {
            // The path ends in endpointPath; onProgress is handed to LongRunningStatus and the
            // token to WithCancellationToken before the POST, and the answer is returned as T.
            return REQ.New("endpoints", "run", endpointPath)
                      .WithStringBody(body ?? "")
                      .LongRunningStatus(onProgress)
                      .WithCancellationToken(cancellationToken)
                      .PostAsync<T>();
        }
    }
}
