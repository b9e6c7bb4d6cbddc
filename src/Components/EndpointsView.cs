/*
 * Runs the admin page that lists the workspace's code endpoints and lets an admin create, import
 * and download them. The constructor wraps an observable list in a deferred view: a filled list
 * renders a searchable grouped list with action buttons, and an empty one renders an onboarding
 * panel. LoadEndpointsAsync is the only writer of that list. It runs once at construction, again
 * after every successful create or import, and through a callback that each listed endpoint
 * carries. OpenNewEndpoint builds the creation modal, whose dropdowns and editor share captured
 * locals with the Create handler.
 */
using Mosaik.Helpers;
using Mosaik.Schema;
using System.Linq;
using System.Threading.Tasks;
using Tesserae;
using TNT;
using Mosaik.FrontEnd;
using UID;
using static Tesserae.UI;
using static Mosaik.UI;

namespace Mosaik.Components
{
    public sealed class EndpointsView : IComponent
    {
        /// <summary>
        /// Root component built once in the constructor; Render only delegates to it.
        /// </summary>
        private readonly IComponent _content;
        /// <summary>
        /// Shared between the deferred view, which reads it, and LoadEndpointsAsync, which clears
        /// and refills it.
        /// </summary>
        private readonly ObservableList<SearchableEndpoint> _endpoints = new ObservableList<SearchableEndpoint>();

        public H5.Core.dom.HTMLElement Render() => _content.Render();

        public EndpointsView()
        {
            _content = Defer( _endpoints, async ( endpoints ) =>
            {
                // The check runs on the list handed to the deferred callback, so the same view
                // switches between the list layout and the onboarding layout depending on whether
                // any endpoints were loaded.
                if (endpoints.Count > 0)
                {
                    return await Task.FromResult
                    (
                        HubStack( T.t( "Endpoints" ), "#/admin/endpoints", "#/admin/home", null, null )
                        .Section
                        (
                            SearchableGroupedList<SearchableEndpoint>( _endpoints, g => UI.HorizontalSeparator
                            (
                                UI.TextBlock( g ).XSmall().SemiBold().Secondary().Do( tb => { if (g.Contains( "🐞" )) tb.Danger(); })
                            ).Left() ).AfterSearchBox
                            (
                                UI.Button( ).NoWrap().Primary().LessPadding().OnClick( OpenNewEndpoint )
                                .Tooltip( T.t( "Create an endpoint" ) ).SetIcon( UIcons.Plus, "" ),
                            
                                UI.Button( ).OnClickSpinWhile( async () =>
                                {
                                    // Download takes two requests: the first fetches a token, and
                                    // the second sends that token as the final path segment to
                                    // retrieve the file.
                                    var authToken = await REQ.New( "cce", "json", "download", "token" ).GetAsync();
                                    await REQ.New( "cce", "json", "download", authToken ).TryToDownloadFileViaGetAsync();

                                } )
                                .Tooltip( T.t( "Download all endpoints" ) ).SetIcon( UIcons.Download ).LessPadding(),

                                UI.Button( ).OnClick( ShowImport )
                                .Tooltip( T.t( "Import endpoints from JSON" ) ).SetIcon( UIcons.FileImport ).LessPadding(),

                                UI.Button( ).OnClick( () => Router.Navigate( "#/admin/settings/tokens" ) )
                                .Tooltip( T.t( "Manage Tokens" ) ).SetIcon( UIcons.Key ).LessPadding()

                            ).HS(), grow: true
                        )
                    );
                }

                // Also the layout shown before the first load finishes, since the list starts
                // empty.
                return await Task.FromResult
                (
                    CenteredWithBackground
                    (

                        EmptyBenefits
                        (
                            T.t( "Endpoints" ),
                            "./assets/img/icons/command-line.svg",
                            T.t( "Implement business-specific logic and workflows" ),
                            T.t( "Aggregate your data flexibly" ),
                            T.t( "Expose data and services outside your workspace" ),
                            null,
                            Button( T.t( "Create an endpoint" ) ).Class( "onboarding-action" ).MinWidth( 180.px() ).Primary()
                            .OnClick( OpenNewEndpoint ),
                            UIcons.DataTransfer,
                            UIcons.DataTransfer,
                            UIcons.DataTransfer,
                            UIcons.DataTransfer,
                            "var(--tss-success-background-color)",
                            "var(--tss-success-background-color)",
                            "var(--tss-success-background-color)",
                            "var(--tss-success-background-color)"
                        )
                    ).S()
                );
            } ).S();

            // Started without awaiting so the constructor returns at once; the view fills in when
            // the list is populated.
            LoadEndpointsAsync().FireAndForget();
        }

        private void ShowImport()
        {

            // Captured by both closures below: the file selector writes it and the upload handler
            // reads it. The upload button stays disabled until a file is chosen, which is what the
            // null-forgiving use relies on.
            var fileToUpload = default( H5.Core.dom.File );

            var uploadButton = UI.Button( T.t( "Import Selected File" ) )
            .SetIcon( UIcons.FileImport ).Disabled( true ).OnClickSpinWhile( async () =>
            {
                // Sends the chosen file under the form field name "file", then reloads so the
                // imported endpoints appear in the list.
                await REQ.New( "cce", "import" ).WithBlob( fileToUpload!, "file" ).PostAsync();
                await LoadEndpointsAsync();
            } );

            UI.Modal
            (
                UI.TextBlock( T.t( "Import Endpoints from JSON" ) ).Primary().SemiBold()
            ).LightDismiss().Content
            (
                UI.Stack().Children
                (
                    UI.Label( "File:" ).Inline().AutoWidth().SetContent
                    (
                        UI.FileSelector().SetAccepts( "application/json" ).OnFileSelected( ( a, file ) =>
                        {
                            fileToUpload = file;
                            // Clearing the selection (a null file) disables the button again.
                            uploadButton.IsEnabled = ( file != null );
                        } )
                    ),

                    uploadButton
                )
            ).Show();
        }

        /// <summary>
        /// Rebuilds the list wholesale from the server response. Each entry gets a callback that
        /// re-runs this same method, so an action on one endpoint refreshes the entire list.
        /// </summary>
        private async Task LoadEndpointsAsync()
        {
            var endpoints = await API.Endpoints.List();

            _endpoints.Clear();

            _endpoints.AddRange
            (
                endpoints.Endpoints.Select
                (
                    e => new SearchableEndpoint
                    (
                        e.UID,
                        e.EndpointPath,
                        e.Code,
                        e.SuccessfullyPrecompiled,
                        e.AdminOnly,
                        e.AllowUnauthenticatedAccess,
                        () => LoadEndpointsAsync().FireAndForget()
                    )
                )
            );
        }

        private void OpenNewEndpoint()
        {
            // Without the CustomAPI feature flag, no editor is built and the license check modal
            // is shown instead.
            if (App.InterfaceSettings.Features.CustomAPI)
            {
                // These locals are captured by the dropdown handlers and the Create handler. Their
                // starting values match the preselected dropdown items: admin only, simplified
                // API, pooling mode.
                bool useSimpleInterface = true;
                var adminOnly = true;
                var allowUnauthenticatedAccess = false;

                var validator = new Validator();

                // Assigned later through Var(out ...) while the modal content is built, which
                // happens before any click can read them.
                TextBox endpointNameTextBox = null!;
                TextBox cacheDurationTextBox = null!;
                Helpers.CodeEditor codeEditor = null!;

                bool runSyncWithRequest = false;

#pragma warning disable IDE0072
                // A local function rather than a string, so the compile check and completion
                // always see the stub globals for the API style currently selected in the
                // dropdown.
                string globals() => useSimpleInterface ? @"
Curiosity.Library.SimpleGraph Graph;
Curiosity.Library.SimpleGraph G;
Curiosity.Library.IQueryResults Run(Action<Curiosity.Library.IQuery> query) => null;
string Body;
Microsoft.AspNetCore.Http.IHeaderDictionary Header;
string GetDownloadTokenForFile(Node fileNode, TimeSpan validity) => null;
" : @"
Mosaik.GraphDB.Safe.Graph Graph; 
Mosaik.GraphDB.Safe.Graph G; 
Mosaik.GraphDB.IQuery Query() => null; 
Mosaik.GraphDB.IQuery Q() => null; 
Mosaik.GraphDB.Safe.ChatAI ChatAI;
Mosaik.GraphDB.QueryTracker Tracker;
System.Threading.CancellationToken CancellationToken;
bool IsCancellationRequested;
System.Action ThrowIfCancellationRequested;
UID.UID128 UID(string uid) => default;
Microsoft.Extensions.Logging.ILogger Logger;
string Body;
Microsoft.AspNetCore.Http.IHeaderDictionary Header;
string GetDownloadTokenForFile(UID128 fileUID, TimeSpan validity) => null;
";
#pragma warning restore IDE0072

                // The editor opens with a trivial sample body, and its live error checking sends
                // the code to the server together with the current API style.
                codeEditor = new Helpers.CodeEditor( true ).SetLanguage( "csharp" ).SetText( "return \"hello world\";" ).

                ShowCompilationErrorsAsContentIsEntered( async code => await API.Endpoints.GetErrors( code, useSimpleInterface ),
                    globals(),
                    true
                )
                .OnCompletion( ( m, p ) => Helpers.CodeEditor.DefaultCSharpCompletion( m, p, globals(), isEndpoint: true, isQuery: useSimpleInterface ) );


                // Header row of the modal; the Create button is appended to it only after it has
                // been defined below.
                var md_content = HStack().AlignItemsCenter().WS().Children( TextBlock( T.t( t: $"New Endpoint" ) ).SemiBold().W(10).Grow() );

                var md = Modal( md_content ).LightDismiss().NoAnimation();

                // After the first edit the modal stops closing on an outside click, so a stray
                // click cannot discard the typed code.
                codeEditor.OnChanged( () => md.NoLightDismiss().Dark() );

                // Three choices map onto two flags: admin users gives (true, false), logged users
                // (false, false) and unrestricted (false, true).
                var adminOnly_dropdown = Dropdown().Items
                (
                   DropdownItem( "Restricted to admin users", "" ).Selected().OnSelected( d =>
                   { adminOnly = true; allowUnauthenticatedAccess = false; } ),
                   DropdownItem( "Restricted to logged users", "" ).OnSelected( d =>
                   { adminOnly = false; allowUnauthenticatedAccess = false; } ),
                   DropdownItem( "Unrestricted", "" ).OnSelected( d =>
                   { adminOnly = false; allowUnauthenticatedAccess = true; } )
                );

                var apiStyle_dropdown = Dropdown().Items
                (
                   DropdownItem( "Use simplified API (recomended)", "" ).Selected().OnSelected
                   (
                       d => useSimpleInterface = true
                   ),
                   DropdownItem( "Use advanced API", "" ).OnSelected
                   (
                       d => useSimpleInterface = false
                   )
                );

                var sync_dropdown = Dropdown().Items
                (
                   DropdownItem( "Pooling Endpoint (default, support long-running calls)", "" ).Selected().OnSelected
                   (
                       d => runSyncWithRequest = false
                   ),
                   DropdownItem( "Run in sync with request (might timeout)", "" ).OnSelected
                   (
                       d => runSyncWithRequest = true
                   )
                );

                // Shared inline label style for each form row.
                Label field( string text ) => Label( TextBlock( text ).SemiBold().PR( 16 ) ).Inline().AutoWidth().PB( 8 );

                var createButton = UI.Button( T.t( "Create" ) ).Primary().SetIcon( UIcons.Plus )
                .OnClickSpinWhile( async () =>
                {
                    // The validator covers the path box and the cache box, so an invalid path or
                    // cache value stops the request before anything is sent.
                    if (!validator.IsValid)
                        return;

                    var endpointPath = endpointNameTextBox.Text.Trim();
                    // The text has already passed the non-negative integer validation by this
                    // point.
                    var cacheDuration = uint.Parse( cacheDurationTextBox.Text );

                    var code = codeEditor.Text;

                    try
                    {
                        // Sends every captured setting together with a snapshot of the code taken
                        // at click time.
                        var r = await API.Endpoints.CreateCodeEndpointAsync( adminOnly, cacheDuration, endpointPath, useSimpleInterface, code, allowUnauthenticatedAccess, runSyncWithRequest );

                        if (!r.Success)
                        {
                            // Markers are applied only if the editor still holds the submitted
                            // text, so they do not land on code the user changed while the request
                            // was in flight.
                            if(codeEditor.Text == code)
                                codeEditor.SetModelMarkers( r.Errors, "" );

                            var firstError = r.Errors[ 0 ];

                            throw new System.Exception( $"Failed to compile: {firstError.Message} on line {firstError.Location.Start.Line + 1}" );
                        }

                        // The message tells the user where to call the new endpoint; for example,
                        // path "orders" gives POST to /api/endpoints/run/orders.
                        Toast().Success( T.t( "Endpoint created" ), $"POST to /api/endpoints/run/{endpointPath}" );
                        await LoadEndpointsAsync();

                        // Reached only if creation and the reload both succeed. Any exception goes
                        // to the error toast instead, and the modal stays open with the code
                        // intact.
                        md.Hide();
                    }
                    catch (System.Exception e)
                    {
                        Toast().Error( T.t( "Error creating endpoint" ), e.Message );
                    }
                } );

                md.Content
                (
                    VStack().WS().Children
                    (

                        field( T.t( "Endpoint Path" ) ).SetContent
                        (
                            TextBox( "" ).SetPlaceholder( T.t( "Endpoint Path" ) ).Validation( ValidateEndpointPath, validator ).Var( out endpointNameTextBox )
                        ),

                        field( T.t( "Cache for (seconds)" ) ).SetContent
                        (
                            TextBox( "0" ).Validation( Validation.NotNegativeInteger, validator ).Width( 200.px() ).Var( out cacheDurationTextBox )
                        ),

                        field( T.t( "Authorization" ) ).SetContent( adminOnly_dropdown ),
                        field( T.t( "Mode" ) ).SetContent( sync_dropdown ),
                        field( T.t( "API Style" ) ).SetContent( apiStyle_dropdown ),

                        UI.Label( T.t( "Code" ) ),
                        codeEditor.Build().MB( 16 ).Height( 100.px() ).Grow()
                    ).MR( 4 )
                );

                md_content.Add( createButton );

                // Sized to 90% of the viewport in both directions so the code editor has room to
                // grow.
                md.Height( 90.vh() ).Width( 90.vw() ).Show();

            }
            else
            {
                Mosaik.FrontEnd.Helpers.LicenseFeatureFlagCheckModal.ShowLicenseCheck( "CustomAPI" );
            }
        }

        /// <summary>
        /// Follows the validator convention: null means valid, and any other value is the message
        /// to show. "" or "   " is reported as blank, while "my path" or a path containing a tab
        /// fails the whitespace check.
        /// </summary>
        public static string? ValidateEndpointPath( TextBox textBox )
        {
            return string.IsNullOrWhiteSpace( textBox.Text ) ? T.t( "must not be blank" ) :
                textBox.Text.Any( c => char.IsWhiteSpace( c ) ) ? "cannot contain spaces" : null;
        }
    }
}
