/*
 * Keeps the agent's link to a Master server over a SignalR hub, with an optional second hub used
 * to stream project archives. Through that link it serves queue, data, credential, IDP and status
 * calls, sent either as hub invocations or as HTTP requests. ConnectAsync must run first: it
 * builds the hub connection (WebSocket first, then a negotiated transport), reads the Master
 * version, sends machine info and flushes cached reports. Later calls use that version to choose
 * which hub method to call. Bearer tokens come from a form POST to the token endpoint and are
 * shared through _token by the hub token providers, HeartBeat renewal, project downloads and IDP
 * requests. Requests from the Master arrive through handlers registered in AddConnectionHandlers
 * and reach the owner through internal events. Robot outcome reports that cannot be sent go into a
 * static cache and are resent after each connect or reconnect.
 */
using Agent.Core.Diagnostics;
using Agent.Core.Diagnostics.Models;
using Agent.Core.EventArgs;
using Agent.Core.LogModels;
using Agent.Logging;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog.Extensions.Logging;
using PIX.FeatureFlags;
using EVVIVIO.RPA.Contracts.SignalR.Constant;
using EVVIVIO.RPA.Contracts.SignalR.Model;
using Robot.Core.EventArgs;
using Robot.Core.SerializationTypes;
using Splat;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.IO.Abstractions;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using static CodeContractor.FeatureManagement.RpaFeatureManager;
using CodeContractor.FeatureManagement;
using System.Reactive.Linq;
using MasterApiVersions;
using static MasterApiVersions.ApiVersions;
using static CodeContractor.FeatureManagement.Features;
using Microsoft.AspNetCore.SignalR;

namespace Agent.Core
{
    using BR.Master;
    using BR.Master.Data;
    using BR.Master.Enum;
    using BR.Master.Exceptions;
    using BR.Master.IDP;
    using BR.Master.Projects;
    using BR.Master.Queues;
    using BR.Master.Tasks;
    using BR.IO.Compression;
    using global::Core.Master.Projects;
    using Activities.Queues.Enums;

    /// <summary>
    /// One instance serves every listed interface over the same _connection, so the public members
    /// rely on ConnectAsync having built it. _connection is null before ConnectAsync and again
    /// after DisconnectAsync, and MasterVersion is null at the same times.
    /// </summary>
    public class AgentConnection : IMasterConnection, IMasterQueue, IMasterStatus, IMasterData, IMasterTask, IMasterIDP, IProjectHub
    {
        /// <summary>
        /// Raised from SetStatus before the Status property is updated, so a handler that reads
        /// Status at that moment still sees the previous value.
        /// </summary>
        internal event EventHandler<ConnectionStatusEventArgs> OnStatusChanged;
        /// <summary>
        /// Raised synchronously by RunRobot on the hub dispatch, and from a pool thread by
        /// RunRobotWithoutProjectBinaryAsync once the project path is resolved.
        /// </summary>
        internal event EventHandler<StartRobotEventArgs> OnStartRobotRequest;
        /// <summary>
        /// Raised by StopRobot with null arguments, and by SendUnsentMessages with EventArgs.Empty
        /// when a cached report cannot be resent.
        /// </summary>
        internal event EventHandler OnStopRobotRequest;
        /// <summary>
        /// Raised when the Master invokes Disconnect; this class does not close its own connections
        /// in response, so the owner must call DisconnectAsync.
        /// </summary>
        internal event EventHandler OnDisconnectRequest;

        /// <summary>
        /// Folder under local application data that holds downloaded project versions, shared by
        /// the hub-stream path and the HTTP path in GetPathProjectAsync.
        /// </summary>
        private const string CacheFolderProject = @"EVVIVIOProjectCache";
        /// <summary>
        /// Relative route resolved against the Master base address; {0} receives the file id in
        /// GetProjectVersionFileAsync.
        /// </summary>
        private const string DownloadProjectEndpoint = @"api/Projects/DownloadProjectVersion?fileId={0}";
        /// <summary>
        /// Fallback count of processes for SendDiagnosticData when the Master's value cannot be
        /// parsed as an integer.
        /// </summary>
        private const int DefaultProcessCount = 10;
        /// <summary>
        /// Fallback count of event log entries per log for SendDiagnosticData when the Master's
        /// value cannot be parsed.
        /// </summary>
        private const int DefaultLogCount = 10;
        /// <summary>
        /// RequestLicense loops from 0 to this value inclusive, so it makes up to six attempts,
        /// each followed by a RetriesDelay pause when no license comes back.
        /// </summary>
        private const int LicenceRequestRetries = 5;
        /// <summary>
        /// Milliseconds between license attempts; with six failed attempts the waiting alone adds
        /// up to 36 seconds.
        /// </summary>
        private const int RetriesDelay = 6000;
        /// <summary>
        /// SendLog flushes the batch once the cache reaches this size. Smaller batches wait for a
        /// finish, stop, exception or user-disconnect report, each of which flushes first.
        /// </summary>
        private const int MaxLogMessageCache = 50;

        /// <summary>
        /// Static, so every instance in the process shares it, and it survives connection rebuilds
        /// and DisconnectAsync. Each tuple is a hub method name plus up to three string arguments.
        /// The first null argument marks where the list ends, and SendUnsentMessages chooses the
        /// InvokeAsync overload from that. Writers lock the list because failures are recorded from
        /// continuations on pool threads.
        /// </summary>
        private static List<(string methodName, string arg1, string arg2, string arg3)> UnsentMessagesCache {get;} = new List<(string, string, string, string)>();

        /// <summary>
        /// Master base URL. ConstructMethodPath appends hub and token paths to its path, while the
        /// IDP methods join it to their routes by plain string concatenation.
        /// </summary>
        internal string ConnectionAddress { get; private set; }

        /// <summary>
        /// Read by GetState. Set when a start request arrives, and cleared here only when starting
        /// the robot fails.
        /// </summary>
        internal bool IsRobotRunning { get; set; }

        /// <summary>
        /// Sent as the machinekey form field of every token request.
        /// </summary>
        internal string ConnectionUserID { get; private set; }

        private string _tokenConnectionAddress => ConstructMethodPath(@"/token");

        private string _hubConnectionAddress => ConstructMethodPath(@"/agentHub");

        private string _projectHubConnectionAddress => ConstructMethodPath(@"/projectHub");

        /// <summary>
        /// Replaced by PrepareConnection, which disposes any previous instance first. Set to null
        /// by DisconnectAsync.
        /// </summary>
        protected HubConnection _connection { get; set; }

        /// <summary>
        /// Stays null unless the version and feature checks in ConnectAsync pass.
        /// GetPathProjectAsync streams through it only while it is non-null and in the Connected
        /// state.
        /// </summary>
        protected HubConnection _projectHubConnection { get; set; }

        /// <summary>
        /// Supplies the screenshot and diagnostic figures that are returned to the Master as hub
        /// client results.
        /// </summary>
        private IDiagnosticProvider _diagnostic { get; set; }

        /// <summary>
        /// Current bearer token; null or empty means none is held. RequestTokenAsync writes it, and
        /// it is cleared on token failures, on reconnecting and on disconnect.
        /// </summary>
        private string _token { get; set; }

        /// <summary>
        /// Compared with DateTime.UtcNow in HeartBeat. JwtSecurityToken.ValidTo is UTC, so both
        /// sides of the comparison use the same clock.
        /// </summary>
        private DateTime _tokenValidTo { get; set; }
        /// <summary>
        /// Version of the assembly that contains this class, sent with every Version handshake.
        /// </summary>
        private string _agentVersion => Assembly.GetExecutingAssembly().GetName().Version.ToString();

        /// <summary>
        /// Parsed from the Master's reply to the Version handshake on connect and on each
        /// reconnect. The version checks on the queue, data and IDP members all compare against it.
        /// </summary>
        public Version MasterVersion { get; set; }

        /// <summary>
        /// Coarse state derived in SetStatus; Connecting and Reconnecting both map to
        /// WaitingForConnection.
        /// </summary>
        public ConnectionStatus Status { get; private set; }
        /// <summary>
        /// Holds batched log messages. ConcurrentBag keeps no order, which is why SendLogMessages
        /// sorts by Date before sending.
        /// </summary>
        private readonly ConcurrentBag<LogMessage> _logCache = new ConcurrentBag<LogMessage>();
        /// <summary>
        /// Task id of the current run, taken from the start parameters. Heartbeats send -1 while it
        /// is null, and GetState returns it while the robot is running.
        /// </summary>
        private int? _taskId;

        /// <summary>
        /// Used for cache checks, creating the cache folder and deleting the downloaded archive;
        /// the archive itself is written through a FileStream.
        /// </summary>
        private readonly IFileSystem _fileSystem;

        /// <summary>
        /// Taken from the process-wide default at construction; it gates the project hub paths.
        /// </summary>
        private readonly IRpaFeatureManager _featureManager;

        /// <summary>
        /// Root under which CacheFolderProject is created.
        /// </summary>
        private readonly string _tempProjectBasePath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        /// <summary>
        /// Only stores its arguments; no network traffic happens until ConnectAsync. userID becomes
        /// the machine key used for tokens.
        /// </summary>
        internal AgentConnection(string connectAddress, string userID, IDiagnosticProvider diagnostic, IFileSystem fileSystem)
        {
            ConnectionAddress = connectAddress;
            ConnectionUserID = userID;
            _diagnostic = diagnostic;
            _fileSystem = fileSystem;
            _featureManager = RpaFeatureManager.Default;
        }

        /// <summary>
        /// Connects to a Master
        /// </summary>
        public async Task<bool> ConnectAsync(CancellationToken cancellationToken = default)
        {
            AgentLogger.Info($"Start connecting to Master: {ConnectionAddress}");

            // Status stays WaitingForConnection until every step below succeeds. An exception from
            // the second StartAsync, the handshake or the info upload leaves ConnectAsync with
            // Status unchanged.
            SetStatus(HubConnectionState.Connecting);

            // The same flag also picks the project hub transport below, so a fallback on the main
            // hub makes the project hub start without WebSocket as well.
            bool isWebSocketConnection = true;

            // Only builds the connection. The token is fetched later, by the access token
            // provider, when StartAsync opens the transport.
            await PrepareConnection(cancellationToken, isWebSocketConnection);

            try
            {
                // First attempt uses WebSocket alone with negotiation skipped, as configured in
                // PrepareConnection.
                await _connection.StartAsync(cancellationToken);
            }
            catch (Exception ex)
            {
                AgentLogger.Warning($"Cannot connect with WebSocket: {ex}");
                AgentLogger.Info("Trying without websocket");

                // The rebuilt connection sets no transport restriction, so SignalR negotiates one
                // with the server; a failure of this second start is not caught here.
                isWebSocketConnection = false;

                await PrepareConnection(cancellationToken, isWebSocketConnection);

                await _connection.StartAsync(cancellationToken);
            }

            AgentLogger.Trace("Connection: Connection started. Begin get Version.");

            // Handshake: sends the agent version and receives the Master's version string.
            // Version.Parse needs at least major.minor, so a reply such as 1.31.2 parses, while a
            // single number throws and aborts connecting.
            string currentVersion = await _connection.InvokeAsync<string>(@"Version", _agentVersion, cancellationToken);

            MasterVersion = Version.Parse(currentVersion);

            // The project hub is opened only when the Master reports a version at or above
            // ProjectHub and the feature flag is on. Otherwise _projectHubConnection stays null,
            // and GetPathProjectAsync uses the HTTP download path, as it does when the hub
            // cannot start on either transport.
            if (MasterVersion >= ApiVersions.ProjectHub
                && _featureManager.IsEnabled(ProjectHubAgentController)
                )
            {
                // Disposes any earlier project hub connection and builds a new one, using the
                // transport chosen for the main hub.
                await PrepareProjectHubConnection(isWebSocketConnection);

                try
                {
                    await _projectHubConnection.StartAsync(cancellationToken);
                }
                catch (Exception ex)
                {
                    AgentLogger.Warning($"Cannot connect projectHub with WebSocket: {ex}");
                    AgentLogger.Info("Trying without websocket");

                    // This reassignment also changes the WebSocket value in the success log below,
                    // even when the main hub did run over WebSocket.
                    isWebSocketConnection = false;

                    await PrepareProjectHubConnection(isWebSocketConnection);

                    try
                    {
                        await _projectHubConnection.StartAsync(cancellationToken);
                    }
                    catch (Exception e)
                    {
                        // Only logged. The built connection stays assigned but not Connected,
                        // which makes GetPathProjectAsync take the HTTP route.
                        AgentLogger.Warning($"Cannot connect projectHub, projects are downloaded over HTTP: {e}");
                    }
                }
            }

            AgentLogger.Info($"Connection: Success connection. Master version: {currentVersion}. WebSocket: {isWebSocketConnection}");

            // The lifecycle handlers are attached only after a successful start, and only to this
            // new connection object, because PrepareConnection replaces _connection.
            _connection.Closed += (error) =>
            {
                AgentLogger.Error($"Connection: Connection closed: {error?.Message}");

                // With automatic reconnect enabled, SignalR raises Closed once retries are
                // exhausted or the connection is stopped; nothing here restarts it.
                SetStatus(HubConnectionState.Disconnected);

                return Task.CompletedTask;
            };

            _connection.Reconnecting += async (error) =>
            {
                AgentLogger.Debug("Connection: Start reconnecting");

                // The main hub's provider fetches a new token on every call anyway. The project
                // hub's provider fetches one only when _token is empty, and RequestTokenAsync then
                // sends no Authorization header.
                _token = "";

                // The state is Reconnecting at this point, which SetStatus maps to
                // WaitingForConnection.
                SetStatus(_connection.State);
            };

            _connection.Reconnected += async (error) =>
            {
                AgentLogger.Debug("Connection: Reconnected");

                // The version is read again so that version-gated calls follow the Master now
                // connected. The lambda captures the cancellationToken passed to ConnectAsync.
                string currVersion = await _connection.InvokeAsync<string>(@"Version", _agentVersion, cancellationToken);

                MasterVersion = Version.Parse(currVersion);

                SetStatus(HubConnectionState.Connected);

                // Reports cached while offline are resent after every successful reconnection, not
                // only after the first connect.
                await SendUnsentMessages();
            };

            AgentLogger.Trace("Connection: Sending agent info to Master");

            // Three tiers: 1.31.2 and later get the structured client info, 1.12 up to below
            // 1.31.2 get the string dictionary, and older Masters get nothing. For example, 1.20.0
            // receives the dictionary.
            if (MasterVersion >= new Version(1, 31, 2))
            {
                var info = MachineInfo.CreateClientInfo();

                await _connection.InvokeAsync(@"UpdateAgentInfoExtAsync", info, cancellationToken);
            }
            else if (MasterVersion >= new Version(1, 12))
            {
                var infos = CreateDictionaryAgentData();
                await _connection.InvokeAsync(@"UpdateAgentInfo", infos, cancellationToken);
            }

            AgentLogger.Info($"Connection: agent data was sent to Master");

            // Connected is reported only after the agent info went out, so handlers never see
            // Connected before the Master knows the machine.
            SetStatus(HubConnectionState.Connected);

            await SendUnsentMessages();

            return true;
        }

        /// <summary>
        /// Key names are the labels that Masters in the 1.12 to below 1.31.2 range receive; values
        /// are converted to strings with ToString.
        /// </summary>
        private Dictionary<string, string> CreateDictionaryAgentData()
        {
            return new Dictionary<string, string>
                    {
                        { @"OS", MachineInfo.GetOS() },
                        { @"Computer name", MachineInfo.GetMachineName() },
                        { @"Using local license", MachineInfo.GetLocalLicense().ToString() },
                        { @"Mac address", MachineInfo.GetMacAddress() },
                        { @"Date time", MachineInfo.GetDateTime().ToString() }
                    };
        }

        /// <summary>
        /// Resends cached reports in insertion order and stops at the first failure. That entry and
        /// all later ones stay cached for the next connect or reconnect, and OnStopRobotRequest is
        /// raised. Entries that were added after the copy was taken wait for the next call.
        /// </summary>
        private async Task SendUnsentMessages()
        {
            if (UnsentMessagesCache.Count > 0)
            {
                AgentLogger.Info("Connection: Start resent cache. Count: " + UnsentMessagesCache.Count.ToString());

                // Entries are copied to an array because the loop removes from
                // UnsentMessagesCache. Removing from a list while enumerating it would throw.
                // The list is locked for each change and the copy, since failed reports are added
                // from pool threads.
                (string methodName, string arg1, string arg2, string arg3)[] cachedMessages;

                lock (UnsentMessagesCache)
                {
                    cachedMessages = new (string methodName, string arg1, string arg2, string arg3)[UnsentMessagesCache.Count];

                    UnsentMessagesCache.CopyTo(cachedMessages);
                }

                foreach (var unsentMessage in cachedMessages)
                {
                    try
                    {
                        // Null marks the end of the argument list: ("OnRobotFinished", params,
                        // null, null) goes through the one-argument overload, and
                        // ("OnAgentDisconnectByUser", null, null, null) through the parameterless
                        // one.
                        if (unsentMessage.arg1 is null)
                        {
                            await _connection.InvokeAsync(unsentMessage.methodName);
                        }
                        else if (unsentMessage.arg2 is null)
                        {
                            await _connection.InvokeAsync(unsentMessage.methodName,
                                unsentMessage.arg1);
                        }
                        else if (unsentMessage.arg3 is null)
                        {
                            await _connection.InvokeAsync(unsentMessage.methodName,
                                unsentMessage.arg1,
                                unsentMessage.arg2);
                        }
                        else
                        {
                            await _connection.InvokeAsync(unsentMessage.methodName,
                                unsentMessage.arg1,
                                unsentMessage.arg2,
                                unsentMessage.arg3);
                        }

                        AgentLogger.Info(unsentMessage.methodName + " message sended after connection");

                        // Tuples compare by value, so Remove deletes the first equal entry. Two
                        // identical reports are removed one per successful send.
                        lock (UnsentMessagesCache) UnsentMessagesCache.Remove(unsentMessage);
                    }
                    catch (Exception)
                    {
                        AgentLogger.Warning("Connection cache: Can't send buffer. Robot will stopped.");
                        OnStopRobotRequest?.Invoke(this, System.EventArgs.Empty);
                        // Returning here skips the remaining entries, which keep their order in
                        // the list.
                        return;
                    }
                }
            }
            else
            {
                AgentLogger.Info("Agent cache is empty");
            }
        }

        /// <summary>
        /// Disposing the old connection drops its On registrations and lifecycle handlers.
        /// AddConnectionHandlers re-registers the hub methods, and ConnectAsync attaches the
        /// lifecycle handlers after start.
        /// </summary>
        private async Task PrepareConnection(CancellationToken cancellationToken, bool isWebSocket)
        {
            string webSocket = isWebSocket ? "(WebSocket)" : "(LongPolling)";

            AgentLogger.Trace($"Connection: Start prepare connection {webSocket}");

            if (_connection is not null)
            {
                await _connection.DisposeAsync();
            }

            // Automatic reconnect uses SignalR's default retry schedule. Each reconnect attempt
            // calls the access token provider again.
            _connection = new HubConnectionBuilder()
               .WithUrl(_hubConnectionAddress, options =>
               {
                   if (isWebSocket)
                   {
                       // SignalR allows skipping negotiation only when WebSockets is the sole
                       // transport, so both settings are set together.
                       options.SkipNegotiation = true;
                       options.Transports = HttpTransportType.WebSockets;
                   }

                   // SignalR calls this on start and on each reconnect attempt. This provider
                   // always requests a fresh token instead of reusing _token, and it returns null
                   // to connect without a token.
                   options.AccessTokenProvider = async () =>
                   {
                       AgentLogger.Info($"Send request for getting token...");

                       try
                       {
                           // WaitAsync limits the wait to 30 seconds. The request runs with
                           // CancellationToken.None, so a timeout ends the wait but not the HTTP
                           // request.
                           await RequestTokenAsync(CancellationToken.None)
                               .WaitAsync(TimeSpan.FromSeconds(30));

                           return _token;
                       }
                       catch (Exception e)
                       {
                           AgentLogger.Warning($"Token request exception: {e}");
                           // Clearing the token makes the project hub provider and
                           // RequestTokenAsync treat the agent as holding none.
                           _token = "";
                       }

                       return null;
                   };
               })
               .WithAutomaticReconnect()
               .ConfigureLogging(builder =>
               {
                   // SignalR client logging is routed to NLog.
                   builder.AddProvider(new NLogLoggerProvider());
               })
               .Build();

            _connection.ServerTimeout = TimeSpan.FromSeconds(50); // 50 Sec - timeout from server
            _connection.KeepAliveInterval = TimeSpan.FromSeconds(25);  // react function response by timeout

            // Hub method handlers must be on the new connection before StartAsync, so that no
            // Master invocation arrives unhandled.
            AddConnectionHandlers();

            AgentLogger.Trace("Connection: End prepare connection");
        }

        [Feature(ProjectHubAgentController, true)]
        private async Task PrepareProjectHubConnection(bool isWebSocket)
        {
            string webSocket = isWebSocket ? "(WebSocket)" : "(LongPolling)";

            AgentLogger.Trace($"Connection: Start prepare connection {webSocket}");

            if (_projectHubConnection is not null)
            {
                await _projectHubConnection.DisposeAsync();
            }

            _projectHubConnection = new HubConnectionBuilder()
                .WithUrl(_projectHubConnectionAddress, options =>
                {
                    if (isWebSocket)
                    {
                        options.SkipNegotiation = true;
                        options.Transports = HttpTransportType.WebSockets;
                    }

                    options.AccessTokenProvider = async () =>
                    {
                        // Reuses the token the main hub just obtained; a new request is made only
                        // when none is held.
                        if (string.IsNullOrEmpty(_token))
                        {
                            AgentLogger.Info($"Send request for getting token...");

                            // Unlike the main hub's WaitAsync, this token source cancels the HTTP
                            // request itself after 30 seconds.
                            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                            try
                            {
                                await RequestTokenAsync(cts.Token);
                            }
                            catch (Exception e)
                            {
                                AgentLogger.Warning($"Token request exception: {e}");
                                _token = "";
                                // A null return lets the project hub connect without a token.
                                return null;
                            }
                        }

                        return _token;
                    };
                })
                .ConfigureLogging(builder =>
                {
                    builder.AddProvider(new NLogLoggerProvider());
                })
                .Build();

            _projectHubConnection.ServerTimeout = TimeSpan.FromSeconds(50); // 50 Sec - timeout from server
            _projectHubConnection.KeepAliveInterval = TimeSpan.FromSeconds(25);  // react function response by timeout

            AgentLogger.Trace("Connection: End prepare connection");
        }

        /// <summary>
        /// Order matters: the user-disconnect report goes out while the connection is still open,
        /// then both hubs are stopped and disposed, shared state is cleared, and Disconnected is
        /// raised last.
        /// </summary>
        public async Task DisconnectAsync(
            bool byUser,
            CancellationToken cancellationToken = default)
        {
            AgentLogger.Trace("Connection: Start disconnection");

            // On failure this report is stored in the static cache; since the connection is about
            // to close, only a later ConnectAsync resends it.
            if (byUser)
                await SendDisconnectByUser();

            if (_connection is not null)
            {
                await _connection.StopAsync(cancellationToken);
                await _connection.DisposeAsync();
            }

            if (_projectHubConnection is not null)
            {
                await _projectHubConnection.StopAsync(cancellationToken);
                await _projectHubConnection.DisposeAsync();
            }

            // With TaskSoftStop on, the task id survives, so after the next connect heartbeats and
            // GetState still report the same task.
            if (!RpaFeatureManager.IsEnabled(Features.TaskSoftStop))
            {
                _taskId = null;
            }

            // A later ConnectAsync rebuilds both connections, requests a new token and reads the
            // version again.
            _token = null;
            _connection = null;
            _projectHubConnection = null;
            MasterVersion = null;

            AgentLogger.Info($"Connection: Disconnected{(byUser ? " (by user)" : "")}");

            SetStatus(HubConnectionState.Disconnected);
        }

        /// <summary>
        /// POSTs machinekey=&lt;ConnectionUserID&gt; as a form to the token endpoint, adding the
        /// current token as a bearer header when one is held. On HTTP 200 it stores access_token
        /// and the derived expiry. Any other status throws UnauthorizedAccessException carrying the
        /// status and response body. Each call creates and disposes its own HttpClient.
        /// </summary>
        private async Task RequestTokenAsync(
            CancellationToken cancellationToken)
        {
            AgentLogger.Debug($"Connection: Start token request. ConnectionAdress:{ConnectionAddress}");

            var requestData = $@"machinekey={ConnectionUserID}";

            using var client = new HttpClient { BaseAddress = new Uri(ConnectionAddress) };

            var content = new StringContent(requestData, Encoding.UTF8, @"application/x-www-form-urlencoded");

            // A renewal authenticates with the token it is replacing; a first request or a request
            // after clearing sends no Authorization header.
            if (!string.IsNullOrEmpty(_token))
            {
                client.DefaultRequestHeaders.Add(@"Authorization", $@"Bearer {_token}");
            }

            using var response = await client.PostAsync(_tokenConnectionAddress, content, cancellationToken);

            // Only exactly 200 counts as success; any other status, including other 2xx codes,
            // goes to the error branch.
            if (response.StatusCode == HttpStatusCode.OK)
            {
                AgentLogger.Debug("Connection: Token request OK");

                using var reader = new StreamReader(await response.Content.ReadAsStreamAsync());

                // The reply must be a JSON object with an access_token field.
                var tokenReply = JObject.Parse(await reader.ReadToEndAsync());

                _token = tokenReply[@"access_token"].ToString();

                // ReadJwtToken only decodes the token to read its lifetime; no signature
                // validation happens here.
                var jwtToken = new JwtSecurityTokenHandler().ReadJwtToken(_token);

                _tokenValidTo = jwtToken.ValidTo.AddMinutes(-5); // set token valid time by 5 min less. Because server stops it after token expiration.

                AgentLogger.Info($"Connection: Token Success from {jwtToken.ValidFrom} to {jwtToken.ValidTo}");
            }
            else
            {
                var message = await response.Content.ReadAsStringAsync();

                if (!string.IsNullOrEmpty(message))
                {
                    // The body is added to the exception message only when it is not empty.
                    message = $@"Message : {message}";
                }

                throw new UnauthorizedAccessException($"Token request error. Code: {response.StatusCode}. {message}");
            }
        }

        private string ConstructMethodPath(string methodPath)
        {
            UriBuilder uriBuilder = new UriBuilder(new Uri(ConnectionAddress));
            uriBuilder.Path = uriBuilder.Path.TrimEnd('/') + methodPath;

            return uriBuilder.Uri.ToString();
        }

        /// <summary>
        /// Raises OnStatusChanged on every call, even when the state has not changed, so HeartBeat
        /// fires it once per successful beat.
        /// </summary>
        private void SetStatus(HubConnectionState connectionState)
        {
            AgentLogger.Info($"Agent status changed to {connectionState}");
            OnStatusChanged?.Invoke(this, new ConnectionStatusEventArgs { Status = connectionState });

            switch (connectionState)
            {
                case HubConnectionState.Disconnected:
                    Status = ConnectionStatus.Disconnected;
                    break;

                case HubConnectionState.Connected:
                    Status = ConnectionStatus.Connected;
                    break;

                case HubConnectionState.Connecting:
                case HubConnectionState.Reconnecting:
                    Status = ConnectionStatus.WaitingForConnection;
                    break;
            }
        }

        /// <summary>
        /// Registrations with a result type are SignalR client results: the handler's return value
        /// goes back to the Master as the reply. Hub method names and argument types must match
        /// what the Master sends.
        /// </summary>
        private void AddConnectionHandlers()
        {
            if (_connection == null)
            {
                return;
            }

            _connection.On<string, string, string>(@"RunRobot", RunRobot);
            _connection.On<string, string, string, string>(@"RunRobotWithoutProjectBinary", RunRobotWithoutProjectBinaryAsync);
            _connection.On(@"StopRobot", StopRobot);
            _connection.On(@"Disconnect", DisconnectAgent);
            // HeartBeat is async void, so the hub dispatch returns as soon as its first await
            // yields.
            _connection.On(@"heartbeat", HeartBeat);
            _connection.On<byte[]>(@"RequestScreenshot", SendScreenshot);
            // Registered with object arguments so that the raw JSON values reach
            // SendDiagnosticData, which parses them itself.
            _connection.On<object, object, string>(@"RequestDiagnosticData",
                (processCount, logCount) => SendDiagnosticData(processCount, logCount));
            _connection.On<StateModel>(@"GetState", GetState);
        }

        /// <summary>
        /// Starts a robot from a path the Master supplies. Parameter handling depends on the Master
        /// version, and a bad request is reported back as a robot exception.
        /// </summary>
        private void RunRobot(string pathToFile, string entryPoint, string parameters)
        {
            AgentLogger.Trace(@"Connection: Get start robot request: " + entryPoint + @" || " + parameters);

            // IsRobotRunning is set here and cleared in this class only when the request cannot
            // be read. Otherwise GetState relies on the owner resetting it.
            IsRobotRunning = true;

            // The HTTP client service is optional. When registered, it gets the current token and
            // base URL so that robot-side HTTP calls use the same Master and credentials.
            var httpClient = Locator.Current.GetService<IHttpClientService>();

            if (httpClient is not null)
            {
                httpClient.SetBearerToken(_token);
                httpClient.SetBaseUrl(ConnectionAddress);
            }

            ParamsForSend paramsForSend = null;

            // Only for Masters at or above NewRobotParams is parameters a JSON ParamsForSend,
            // whose task parameters are flattened by PrepareParametersForRobot. For older Masters
            // the string passes through unchanged and InputParams stays null.
            if (this.IsCompatibleWith(ApiVersions.NewRobotParams))
            {
                try
                {
                    paramsForSend = JsonConvert.DeserializeObject<ParamsForSend>(parameters);
                    parameters = this.PrepareParametersForRobot(paramsForSend);
                }
                catch (Exception ex)
                {
                    AgentLogger.Error("Connection: unable to start the robot (" + ex.Message + ").");
                    IsRobotRunning = false;
                    SendOnRobotException();
                    return;
                }
            }
            
            var arg = new StartRobotEventArgs
            {
                PathToFile = pathToFile,
                EntryPoint = entryPoint,
                Parameters = parameters,
                InputParams = paramsForSend
            };

            // For older Masters paramsForSend is null, which clears any task id left from a
            // previous run.
            _taskId = paramsForSend?.TaskId;

            // Handlers run on the hub dispatch thread before this method returns.
            OnStartRobotRequest?.Invoke(this, arg);
        }
        /// <summary>
        /// Unlike RunRobot, this always treats parameters as a ParamsForSend, whatever the Master
        /// version. It returns as soon as the background task is queued, and the project is
        /// resolved by GetPathProjectAsync before the start event is raised.
        /// </summary>
        private async Task RunRobotWithoutProjectBinaryAsync(string fileId, string hash, string entryPoint, string parameters)
        {
            AgentLogger.Trace(@"Connection: Get start robot request: " + entryPoint + @" || " + parameters);

            IsRobotRunning = true;

            var httpClient = Locator.Current.GetService<IHttpClientService>();

            if (httpClient is not null)
            {
                httpClient.SetBearerToken(_token);
                httpClient.SetBaseUrl(ConnectionAddress);
            }

            // The download runs in the background so the hub handler returns at once. A failure
            // inside, such as a failed download or missing arguments, raises no start event and is
            // reported to the Master as a robot exception.
            _ = Task.Run(async () =>
            {
                // A null result from deserialization, such as for a JSON null, throws on the next
                // line and so takes the failure path below.
                var inputParams = JsonConvert.DeserializeObject<ParamsForSend>(parameters);
                parameters = this.PrepareParametersForRobot(inputParams);
                // The task id is set before the download, so heartbeats already carry it while the
                // project is still being fetched.
                _taskId = inputParams.TaskId;

                string pathToFile = await GetPathProjectAsync(fileId, entryPoint, hash);

                var arg = new StartRobotEventArgs
                {
                    PathToFile = pathToFile,
                    EntryPoint = entryPoint,
                    Parameters = parameters,
                    InputParams = inputParams
                };
                
                OnStartRobotRequest?.Invoke(this, arg);
            }).ContinueWith(t =>
            {
                // t.Exception is an AggregateException, so the logged message wraps the messages
                // of the inner exceptions.
                if (t.IsFaulted)
                {
                    AgentLogger.Error("Connection: unable to start the robot (" + t.Exception.Message + ").");
                    IsRobotRunning = false;
                    SendOnRobotException();
                }
            });
        }

        /// <summary>
        /// Returns a local entry point path for the project version. Over a connected project hub
        /// it streams and extracts the archive into the cache; otherwise ProjectVersionFileManager
        /// fetches and stores the file over HTTP. Either way, an existing valid cache skips the
        /// download.
        /// </summary>
        private async Task<string> GetPathProjectAsync(string fileId, string entryPoint, string hash)
        {
            // Empty strings are rejected as well as nulls, both as ArgumentNullException naming
            // the first bad argument.
            NullChecking(
                (fileId, "fileId"),
                (entryPoint, "entryPoint"),
                (hash, "hash")
            );

            string tempProjectPath = Path.Combine(_tempProjectBasePath, CacheFolderProject);

            var projectVersionInfo = new ProjectVersionFileInfo(fileId, entryPoint, hash, tempProjectPath);

            // The flag is checked again here because the project hub may exist yet have dropped
            // since ConnectAsync; only a Connected hub is used.
            if (_featureManager.IsEnabled(ProjectHubAgentController)
                && _projectHubConnection is not null
                && _projectHubConnection.State == HubConnectionState.Connected)
            {
                var projectVersionCacheManager = new ProjectVersionFileCacheManager(projectVersionInfo, _fileSystem);

                if (!projectVersionCacheManager.CheckValidCache())
                {
                    // The stale cache is removed before the download, and the cache is recorded
                    // only after extraction succeeds, so a failed download leaves no entry that
                    // passes validation.
                    projectVersionCacheManager.RemoveCache();
                    await DownloadProjectVersionFileAsyncNew(projectVersionInfo);
                    projectVersionCacheManager.CreateCache();
                }

                return projectVersionInfo.EntryPointPath;
            }

            // HTTP route: used when the flag is off, the hub was never started, or it is no longer
            // connected.
            var projectVersionFileManager = new ProjectVersionFileManager(_tempProjectBasePath, CacheFolderProject, projectVersionInfo, _fileSystem);

            if (!projectVersionFileManager.CheckValidCache())
            {
                var projectVersionFile = await GetProjectVersionFileAsync(projectVersionInfo);
                projectVersionFileManager.Save(projectVersionFile);
            }

            return projectVersionFileManager.ProjectVersionEntryPoint;
        }

        private async Task<ProjectVersionFile> GetProjectVersionFileAsync(ProjectVersionFileInfo projectVersionInfo)
        {
            using var client = new HttpClient
            {
                BaseAddress = new Uri(ConnectionAddress.TrimEnd('/') + "/"),
                DefaultRequestHeaders = { { "Authorization", $"Bearer {_token}" } }
            };

            using var response = await client.GetAsync(string.Format(DownloadProjectEndpoint, projectVersionInfo.FileId));

            if (response.StatusCode == HttpStatusCode.OK)
            {
                // A JSON null body deserializes to null, which is reported as
                // DataElementNotFoundException.
                var projectVersionFile = JsonConvert.DeserializeObject<ProjectVersionFile>(await response.Content.ReadAsStringAsync());

                if (projectVersionFile is null)
                {
                    throw new DataElementNotFoundException();
                }

                return projectVersionFile;
            }

            // Any status other than 200 throws, carrying the status code.
            throw new UnsuccessfulRequestException(response.StatusCode, "Couldn't receive the project version file");
        }

        [Feature(ProjectHubAgentController, true)]
        private async Task DownloadProjectVersionFileAsyncNew(ProjectVersionFileInfo projectVersionInfo)
        {
            // CreateDirectory succeeds when the folder already exists, and the archive file is
            // created inside it.
            _fileSystem.Directory.CreateDirectory(projectVersionInfo.CacheFolderPath);

            using var cancellationTokenSource = new CancellationTokenSource();
            var cancellationToken = cancellationTokenSource.Token;

            await using var fs = new FileStream(projectVersionInfo.ArchivePath, FileMode.Create);

            // Each element of the hub stream is one byte chunk, written in arrival order.
            await foreach (var chunk in GetFileAsync(projectVersionInfo.FileId, cancellationToken))
            {
                await fs.WriteAsync(chunk, 0, chunk.Length, cancellationToken);
            }

            // Writing left the position at the end, so the stream is rewound before the archive
            // reads it.
            fs.Position = 0;

            using var archive = new FileArchive(fs, false);

            archive.ExtractToDirectory(projectVersionInfo.CacheFolderPath, false);

            // The stream is disposed explicitly so its handle is closed before File.Delete. The
            // await using disposal at method end then runs on an already disposed FileStream,
            // which is allowed.
            await fs.DisposeAsync();

            _fileSystem.File.Delete(projectVersionInfo.ArchivePath);
        }

        /// <summary>
        /// Checks the pairs in the order given and throws for the first null or empty item, naming
        /// its argument.
        /// </summary>
        private static void NullChecking(params (string item, string argumentName)[] values)
        {
            foreach (var (item, argumentName) in values)
            {
                if (string.IsNullOrEmpty(item))
                    throw new ArgumentNullException(argumentName);
            }
        }

        /// <summary>
        /// Turns the task parameters into a JSON object keyed by name; for example, Name a with
        /// Value 1 and Name b with Value x give {"a":1,"b":"x"}. A repeated name makes ToDictionary
        /// throw, which the callers treat as a failed start.
        /// </summary>
        private string PrepareParametersForRobot(ParamsForSend inputParams)
        {
            return JsonConvert.SerializeObject(inputParams.TaskParameters.ToDictionary(p => p.Name, p => p.Value));
        }

        /// <summary>
        /// Raises the stop request and then reports OnRobotStoped to the Master at once, without
        /// waiting for the robot to stop. SendOnRobotStoped is async void, so this returns before
        /// the report completes.
        /// </summary>
        private void StopRobot()
        {
            AgentLogger.Trace("Connection: Get stop robot request");

            OnStopRobotRequest?.Invoke(this, null);

            SendOnRobotStoped();
        }

        /// <summary>
        /// Runs on each heartbeat from the Master. It renews the token once _tokenValidTo has
        /// passed, then sends Heartbeat with the task id. A failed renewal is only logged and the
        /// heartbeat is still sent; a failed send marks the agent Disconnected.
        /// </summary>
        private async void HeartBeat()
        {
            try
            {
                if (_tokenValidTo <= DateTime.UtcNow)
                {
                    try
                    {
                        AgentLogger.Info("It's time to renew token");
                        await RequestTokenAsync(default);
                    }
                    catch (Exception e)
                    {
                        AgentLogger.Warning($"Token valid to: {_tokenValidTo}");
                        AgentLogger.Warning($"Token request exception: {e}");
                    }
                }

                // -1 is sent when no task is active.
                long taskId = _taskId ?? -1;

                await _connection.SendAsync(@"Heartbeat", taskId);

                // A successful beat reports Connected, so this also restores Connected after an
                // earlier failed beat.
                SetStatus(HubConnectionState.Connected);
            }
            catch
            {
                SetStatus(HubConnectionState.Disconnected);
            }
        }

        private void DisconnectAgent()
        {
            OnDisconnectRequest?.Invoke(this, null);
        }

        /// <summary>
        /// Returns the screenshot bytes to the Master as the client result of RequestScreenshot;
        /// exceptions from the provider propagate to the hub.
        /// </summary>
        private byte[] SendScreenshot()
        {
            AgentLogger.Info("Dianostic: Trying to create screenshot ...");
            var screenshotData = _diagnostic.GetScreenshotData(96f);
            AgentLogger.Info("Dianostic: Successfully created screnshot");
            return screenshotData;
        }

        /// <summary>
        /// The arguments arrive as System.Text.Json JsonElement values and must be JSON strings,
        /// because GetString throws for numbers and other kinds. A JSON null gives null, so
        /// TryParse fails and the default applies. For example, "5" gives 5, while "abc" or null
        /// gives 10.
        /// </summary>
        private string SendDiagnosticData(object processCount, object logCount)
        {
            if (!int.TryParse(((JsonElement)processCount).GetString(), out int processCountValue))
            {
                processCountValue = DefaultProcessCount;
            }

            if (!int.TryParse(((JsonElement)logCount).GetString(), out int logCountValue))
            {
                logCountValue = DefaultLogCount;
            }

            var diagnosticData = new DiagnosticData
            {
                AllocatedMemoryPercent = _diagnostic.GetAllocatedMemoryPercent(),
                TopConsumingProcesses = _diagnostic.GetTopConsumingProcesses(processCountValue),
                LastMessagesFromSystemEventLog = _diagnostic.GetLastMessagesFromEventLog(EventProvider.System, logCountValue),
                LastMessagesFromApplicationEventLog = _diagnostic.GetLastMessagesFromEventLog(EventProvider.Application, logCountValue)
            };

            // The diagnostic data is serialized with Newtonsoft and returned to the Master as the
            // client result.
            return JsonConvert.SerializeObject(diagnosticData);
        }

        /// <summary>
        /// Reports Idle with no task id while IsRobotRunning is false, otherwise Working with the
        /// current _taskId, which may be null.
        /// </summary>
        private StateModel GetState()
        {
            AgentLogger.Trace("Checking current robot state...");

            if (!IsRobotRunning)
            {
                AgentLogger.Trace("Robot is not running. Returning 'Idle' state.");
                return new StateModel(LifeState.Idle, null);
            }

            AgentLogger.Trace($"Robot is running. Returning 'Working' state with TaskId = {_taskId}");

            return new StateModel(
                LifeState.Working,
                _taskId);
        }

        /// <summary>
        /// Sends a log to MasterApp
        /// </summary>
        internal async void SendLog(DateTime dateTime, string level, string message)
        {
            // The "O" round-trip format keeps the offset or Z marker, so the Master can read the
            // exact time.
            string timeCreated = dateTime.ToString("O");

            AgentLogger.Trace($"Connection: Start log send: {timeCreated} {level} {message}");

            // When there is no connection the message is neither sent nor cached.
            if (_connection is not null)
            {
                try
                {
                    // Batching needs both the feature flag and a Master that supports it. Batched
                    // entries store UTC time, while the direct path sends the formatted string.
                    if (RpaFeatureManager.IsEnabled(AgentLogBatch) && ApiVersions.IsLogBatchingSupported(MasterVersion))
                    {
                        _logCache.Add(new LogMessage {Date = dateTime.ToUniversalTime(), Level = level, Message = message});

                        // Concurrent SendLog calls can both see the limit and both flush; the
                        // later flush finds fewer messages or none and returns early.
                        if (_logCache.Count >= MaxLogMessageCache)
                        {
                            await SendLogMessages();
                        }
                    }
                    else
                    {
                        await _connection
                            .InvokeAsync(@"SendLogMessage", timeCreated, level, message);
                    }
                }
                catch (Exception ex)
                {
                    // A failed direct send is only logged; the message is not cached or retried.
                    AgentLogger.Warning($"Connection: unable to send log ({ex}).");
                }
            }
        }

        /// <summary>
        /// Drains the bag, sorts the messages by Date and sends them in one call. On failure the
        /// messages go back into the bag for the next flush. With no connection nothing is drained,
        /// and an empty drain makes no call.
        /// </summary>
        internal async Task SendLogMessages()
        {
            AgentLogger.Trace($"Connection: Start batching log send. Logs in cache: {_logCache.Count}");

            if (_connection is not null)
            {
                var messages = new List<LogMessage>();

                // Messages added by other threads while draining land either in this batch or in
                // the next one.
                while (_logCache.TryTake(out LogMessage value))
                {
                    messages.Add(value);
                }

                if (!messages.Any())
                {
                    return;
                }

                var logsBatch = new LogsBatch
                {
                    LogMessages = messages.OrderBy(x => x.Date).ToList()
                };
                
                try
                {
                    await _connection.InvokeAsync(@"SendLogMessages", logsBatch);
                }
                catch (Exception ex)
                {
                    AgentLogger.Warning($"Connection: unable to send log ({ex}).");

                    // Re-added messages lose their order in the bag; the sort at the next flush
                    // restores it.
                    logsBatch.LogMessages.ForEach(x => _logCache.Add(x));
                }
            }
        }

        /// <summary>
        /// Sends a finish robot flag to MasterApp
        /// </summary>
        internal async void SendOnRobotFinished(string scriptParams)
        {
            AgentLogger.Trace($"Connection: Start robot finished send: {scriptParams}");

            if (_connection != null)
            {
                try
                {
                    if (RpaFeatureManager.IsEnabled(AgentLogBatch) && ApiVersions.IsLogBatchingSupported(MasterVersion))
                    {
                        await SendLogMessages();
                    }
                    
                    // A failed InvokeAsync is handled inside the continuation, which completes
                    // normally, so the catch below sees only exceptions thrown outside that task.
                    await _connection.InvokeAsync(@"OnRobotFinished", scriptParams).ContinueWith(t =>
                    {
                        if (t.IsFaulted)
                        {
                            AgentLogger.Error("Connection: unable to send Finished (" + t.Exception.Message + ").");
                            lock (UnsentMessagesCache) UnsentMessagesCache.Add(("OnRobotFinished", scriptParams, null, null));
                        }
                    });
                }
                catch (Exception ex)
                {
                    AgentLogger.Error("Connection: unable to send ROBOT_FINISH (" + ex.ToString() + ")");
                    lock (UnsentMessagesCache) UnsentMessagesCache.Add(("OnRobotFinished", scriptParams, null, null));
                }
            }
            else
            {
                AgentLogger.Error("Connection: unable to send Finished.");
                lock (UnsentMessagesCache) UnsentMessagesCache.Add(("OnRobotFinished", scriptParams, null, null));
            }

            // The task id is cleared whether or not the report went out; IsRobotRunning is not
            // changed here.
            _taskId = null;
        }

        /// <summary>
        /// Sends a stop robot flag to MasterApp
        /// </summary>
        internal async void SendOnRobotStoped()
        {
            AgentLogger.Trace("Connection: Start send on robot stoped");

            if (_connection != null)
            {
                if (RpaFeatureManager.IsEnabled(AgentLogBatch) && ApiVersions.IsLogBatchingSupported(MasterVersion))
                {
                    await SendLogMessages();
                }
                
                await _connection.InvokeAsync(@"OnRobotStoped", "").ContinueWith((t) =>
                {
                    if (t.IsFaulted)
                    {
                        AgentLogger.Error("Connection: unable to send STOP (" + t.Exception.Message + ").");
                        lock (UnsentMessagesCache) UnsentMessagesCache.Add(("OnRobotStoped", "", null, null));
                    }
                });
            }
            else
            {
                AgentLogger.Error("Connection: unable to send STOP.");
                lock (UnsentMessagesCache) UnsentMessagesCache.Add(("OnRobotStoped", "", null, null));
            }

            _taskId = null;
        }

        /// <summary>
        /// Sends a robot exception flag to MasterApp
        /// </summary>
        internal async void SendOnRobotException()
        {
            AgentLogger.Trace("Connection: Start send robot fatal");

            if (_connection != null)
            {
                try
                {
                    if (RpaFeatureManager.IsEnabled(AgentLogBatch) && ApiVersions.IsLogBatchingSupported(MasterVersion))
                    {
                        await SendLogMessages();
                    }

                    await _connection.InvokeAsync(@"OnRobotException", "").ContinueWith(t =>
                   {
                       if (t.IsFaulted)
                       {
                           AgentLogger.Error("Connection: unable to send Exception (" + t.Exception.Message + ").");
                           lock (UnsentMessagesCache) UnsentMessagesCache.Add(("OnRobotException", "", null, null));
                       }
                   });
                }
                catch (Exception ex)
                {
                    AgentLogger.Error("Connection: unable to send EXCEPTION (" + ex.ToString() + ").");
                    lock (UnsentMessagesCache) UnsentMessagesCache.Add(("OnRobotException", "", null, null));
                }
            }
            else
            {
                AgentLogger.Error("Connection: unable to send EXCEPTION.");
                lock (UnsentMessagesCache) UnsentMessagesCache.Add(("OnRobotException", "", null, null));
            }

            _taskId = null;
        }

        /// <summary>
        /// Polls the Master's GetLicense only when the Master supports competitive licensing, and
        /// returns the first non-blank reply. A blank reply or a thrown exception counts as a
        /// failed attempt and is followed by a delay. It returns null after six failures or on
        /// older Masters; for example, three blank replies followed by a license return after about
        /// 18 seconds of waiting.
        /// </summary>
        internal async Task<string> RequestLicense()
        {
            if (this.IsCompatibleWith(CompetitiveLicense))
            {
                Exception excp = null;

                string lic = null;

                for (int retries = 0; retries <= LicenceRequestRetries; retries++)
                {
                    AgentLogger.Trace("Connection: Get license request");

                    try
                    {
                        lic = await _connection.InvokeAsync<string>(@"GetLicense");

                    }
                    catch(Exception exc)
                    {
                        excp = exc;
                    }

                    // A whitespace-only reply counts as no license, just like a blank one.
                    if (String.IsNullOrWhiteSpace(lic))
                    {
                        if (excp == null)
                        {
                            AgentLogger.Trace("Connection: no free license on Master.");
                        }
                        else
                        {
                            AgentLogger.Error(@"Connection get license error: " + excp?.ToString());
                            // The stored exception is reset after logging, so a later blank reply
                            // without an error is logged as "no free license".
                            excp = null;
                        }
                    }
                    else
                    {
                        AgentLogger.Trace("Connection: license loaded.");
                        return lic;
                    }

                    // The delay also runs after the last attempt, before null is returned.
                    await Task.Delay(RetriesDelay);
                }
                return null;
            }
            else
            {
                AgentLogger.Trace("Connection: Master does not support competitive license (old release).");
                return null;
            }
        }

        /// <summary>
        /// Tells the Master that no license was free; a failed send caches the report with its
        /// fixed text argument.
        /// </summary>
        internal async void SendOnNoVacantLicense()
        {
            AgentLogger.Trace("Connection: Start send on no vacant license");

            if (_connection is not null)
            {
                await _connection.InvokeAsync(@"OnRobotNoVacantLicense", "No vacant license").ContinueWith((t) =>
                {
                    if (t.IsFaulted)
                    {
                        AgentLogger.Error("Connection: unable to send NO_VACANT_LICENSE (" + t.Exception.Message + ").");
                        lock (UnsentMessagesCache) UnsentMessagesCache.Add(("OnRobotNoVacantLicense", "No vacant license", null, null));
                    }
                });
            }
            else
            {
                AgentLogger.Error("Connection: unable to send NO_VACANT_LICENSE.");
                lock (UnsentMessagesCache) UnsentMessagesCache.Add(("OnRobotNoVacantLicense", "No vacant license", null, null));
            }
        }

        /// <summary>
        /// Only Masters that support UserDisconnectAgentRequest are told; for older ones nothing is
        /// sent or cached. Batched logs are flushed first.
        /// </summary>
        private async Task SendDisconnectByUser()
        {
            if (this.IsCompatibleWith(UserDisconnectAgentRequest))
            {
                AgentLogger.Trace("Connection: Start agent disconnected by user send");

                if (_connection != null)
                {
                    try
                    {
                        if (RpaFeatureManager.IsEnabled(AgentLogBatch) && ApiVersions.IsLogBatchingSupported(MasterVersion))
                        {
                            await SendLogMessages();
                        }

                        await _connection.InvokeAsync(@"OnAgentDisconnectByUser");
                    }
                    catch (Exception ex)
                    {
                        AgentLogger.Error("Connection: unable to send AGENT_ON_DISCONNECT_BY_USER (" + ex.ToString() + ")");
                        // The cached entry has no arguments, so it is resent through the
                        // parameterless InvokeAsync overload.
                        lock (UnsentMessagesCache) UnsentMessagesCache.Add(("OnAgentDisconnectByUser", null, null, null));
                    }
                }
                else
                {
                    AgentLogger.Error("Connection: unable to send AGENT_ON_DISCONNECT_BY_USER");
                    lock (UnsentMessagesCache) UnsentMessagesCache.Add(("OnAgentDisconnectByUser", null, null, null));
                }
            }
        }
        
        /// <inheritdoc/>
        public async Task<bool> CheckSoftStopFlag(CancellationToken cancellationToken = default)
        {
            // With MasterVersion null after a disconnect, the flag reads as not set, as it does on
            // older Masters.
            if (!this.IsCompatibleWith(ApiVersions.TaskSoftStop))
                return false;

            // Returns the Master's flag for the current task; the cancellation token is passed to
            // the invocation.
            return await _connection.InvokeAsync<bool>(@"CheckSoftStopFlag", cancellationToken).ConfigureAwait(false);
        }

        /// <inheritdoc/>
        public async Task CancelElementOfQueueAsync(string itemId, string comment, CancellationToken cancellationToken = default)
        {
            // Gated on QueueCancelItem; the cancellation token is not passed to the hub call.
            this.VerifyVersion(ApiVersions.QueueCancelItem);

            await _connection.InvokeAsync(@"CancelQueueItem", itemId, comment)
                .ConfigureAwait(false);
        }

        /// <inheritdoc/>
        public async Task ConfirmElementOfQueueAsync(string itemId, bool isSuccess, string errorComment, int? errorType, string errorDetails, Dictionary<string, object> outputData, CancellationToken cancellationToken = default)
        {
            // Three tiers by Master version. Only QueueExtendedV2 and later receive errorDetails
            // and outputData, the latter serialized to a JSON string. QueueExtended receives
            // errorComment and errorType, and older Masters only the id and success flag.
            this.VerifyVersion(ApiVersions.Queue);

            if (MasterVersion >= QueueExtendedV2)
            {
                string serializedOutput = null;

                if (outputData != null)
                {
                    serializedOutput = JsonConvert.SerializeObject(outputData);
                }

                await _connection.InvokeAsync(@"ConfirmQueueItemProcessFinishExtendedV2", itemId, isSuccess, errorComment, errorType, errorDetails, serializedOutput)
                    .ConfigureAwait(false);
            }
            else if (MasterVersion >= ApiVersions.QueueExtended)
            {
                await _connection.InvokeAsync(@"ConfirmQueueItemProcessFinishExtended", itemId, isSuccess, errorComment, errorType)
                    .ConfigureAwait(false);
            }
            else
            {
                await _connection.InvokeAsync(@"ConfirmQueueItemProcessFinish", itemId, isSuccess)
                    .ConfigureAwait(false);
            }
        }

        /// <inheritdoc/>
        public async Task<KeyValuePair<QueueItem, QueueItemData>?> GetElementFromQueueAsync(
            string queueName, 
            string reference, 
            int? priority, 
            string comment, 
            bool useReferenceStartsWith, 
            CancellationToken cancellationToken = default)
        {
            // Returns the next queue element in a form that depends on the Master version. On
            // QueueExtendedV2 an empty queue gives a null result. On older tiers the result is
            // always a pair, and an empty queue gives a null Key with null data.
            this.VerifyVersion(ApiVersions.Queue);

            KeyValuePair<QueueItem, QueueItemData>? result = null;

            if (MasterVersion >= QueueExtendedV2)
            {
                var element = await _connection.InvokeAsync<JsonElement>(@"GetElementFromQueueExtendedV2", queueName, reference, priority, comment, useReferenceStartsWith)
                    .ConfigureAwait(false);

                // JsonElement.ToString gives the raw JSON text, which Newtonsoft then
                // deserializes; a null reply leaves queueElement null.
                var queueElement = JsonConvert.DeserializeObject<QueueItemData>(element.ToString());

                if (queueElement != null)
                {
                    // Fills the deserialized input, output and table fields and moves the
                    // timestamps to local time before the item is returned.
                    PrepareDataFields(queueElement);

                    var queueItem = new QueueItem
                    {
                        Key = queueElement.Id,
                        Value = queueElement.Data
                    };

                    result = new KeyValuePair<QueueItem, QueueItemData>(queueItem, queueElement);
                }
            }
            else if (MasterVersion >= ApiVersions.QueueExtended)
            {
                var element = await _connection.InvokeAsync<JsonElement>(@"GetElementFromQueueExtended", queueName, reference, priority, comment)
                    .ConfigureAwait(false);

                var item = QueueItemFromJson(element);

                result = new KeyValuePair<QueueItem, QueueItemData>(item, null);
            }
            else
            {
                var element = await _connection.InvokeAsync<JsonElement>(@"GetElementFromQueue", queueName)
                    .ConfigureAwait(false);

                var item = QueueItemFromJson(element);

                result = new KeyValuePair<QueueItem, QueueItemData>(item, null);
            }

            return result;
        }

        /// <summary>
        /// Three tiers. QueueExtendedV2 converts the dates to UTC and sends one input object, with
        /// maxItems defaulting to 100 when null. QueueFiltersExtended passes the dates unconverted
        /// and drops useReferenceStartsWith and skipItems. The base tier sends only the name,
        /// count, statuses and dates.
        /// </summary>
        public async Task<List<QueueItemData>> GetQueueElementsByFilters(
            string queueName,
            int? maxItems = 100,
            string statuses = "new",
            DateTime? creationStartDate = null,
            DateTime? creationEndDate = null,
            int? priority = null,
            string reference = null,
            string comment = null,
            QueueItemErrorType? errorType = null,
            string errorComment = null,
            bool? useReferenceStartsWith = false,
            int? skipItems = null,
            CancellationToken cancellation = default)
        {
            this.VerifyVersion(ApiVersions.QueueFilters);

            JsonElement elements;

            if (MasterVersion >= QueueExtendedV2)
            {
                // ToUniversalTime treats Unspecified values as local time, and leaves values that
                // are already UTC unchanged.
                if (creationStartDate.HasValue)
                    creationStartDate = creationStartDate.Value.ToUniversalTime();

                if (creationEndDate.HasValue)
                    creationEndDate = creationEndDate.Value.ToUniversalTime();
                
                var input = new QueueItemFilterApiInputData
                {
                    QueueName = queueName,
                    MaxItems = maxItems ?? 100,
                    Statuses = statuses,
                    CreationStartDate = creationStartDate,
                    CreationEndDate = creationEndDate,
                    Priority = priority,
                    Reference = reference,
                    Comment = comment,
                    ErrorType = errorType,
                    ErrorComment = errorComment,
                    UseReferenceStartsWith = useReferenceStartsWith,
                    SkipItems = skipItems
                };

                elements = await _connection.InvokeAsync<JsonElement>(@"GetQueueItemsByFiltersExtendedV2", input)
                    .ConfigureAwait(false);
            }
            else if (MasterVersion >= QueueFiltersExtended)
            {
                elements = await _connection.InvokeAsync<JsonElement>(@"GetQueueItemsByFiltersExtended", queueName, maxItems, statuses, creationStartDate, creationEndDate, priority, reference, comment, errorType, errorComment)
                    .ConfigureAwait(false);
            }
            else
            {
                elements = await _connection.InvokeAsync<JsonElement>(@"GetQueueItemsByFilters", queueName, maxItems, statuses, creationStartDate, creationEndDate)
                    .ConfigureAwait(false);
            }

            // A reply that is not a JSON array yields null rather than an empty list.
            return ParseQueueItemsDataListFromJson(elements);
        }

        protected QueueItem PairToQueueItem(KeyValuePair<int, string> pair)
        {
            return new QueueItem
            {
                Key = pair.Key,
                Value = pair.Value
            };
        }

        /// <summary>
        /// Expects an object with an integer "key" and a string "value". GetProperty matches names
        /// case-sensitively and throws when one is missing, while a JSON null gives a null item.
        /// </summary>
        protected static QueueItem QueueItemFromJson(in JsonElement jsonElement)
        {
            if (jsonElement.ValueKind == JsonValueKind.Null)
            {
                return null;
            }

            return new QueueItem()
            {
                Key = jsonElement.GetProperty(@"key").GetInt32(),
                Value = jsonElement.GetProperty(@"value").GetString()
            };
        }

        /// <summary>
        /// Returns null for any non-array reply; an empty array gives an empty list. Each element
        /// is prepared with PrepareDataFields.
        /// </summary>
        protected static List<QueueItemData> ParseQueueItemsDataListFromJson(in JsonElement jsonElement)
        {
            if (jsonElement.ValueKind != JsonValueKind.Array)
            {
                return null;
            }

            var queueItemsData = JsonConvert.DeserializeObject<List<QueueItemData>>(jsonElement.ToString());

            foreach (var queueItemData in queueItemsData)
            {
                PrepareDataFields(queueItemData);
            }

            return queueItemsData;
        }

        /// <summary>
        /// Fills the deserialized input, output and table fields, and leaves a field unset when its
        /// JSON does not parse, keeping the raw string. ToLocalTime treats Unspecified values as
        /// UTC and leaves Local ones unchanged, so running this twice on the same item does not
        /// shift its times again.
        /// </summary>
        private static void PrepareDataFields(QueueItemData queueItemData)
        {
            if (!string.IsNullOrEmpty(queueItemData.InputData))
            {
                try { queueItemData.InputDataDeserialized = JsonConvert.DeserializeObject<Dictionary<string, object>>(queueItemData.InputData); } //NOSONAR
                catch { }
            }

            if (!string.IsNullOrEmpty(queueItemData.OutputData))
            {
                try { queueItemData.OutputDataDeserialized = JsonConvert.DeserializeObject<Dictionary<string, object>>(queueItemData.OutputData); } //NOSONAR
                catch { }
            }

            if (!string.IsNullOrEmpty(queueItemData.Table))
            {
                try { queueItemData.TableDeserialized = JsonConvert.DeserializeObject<DataTable>(queueItemData.Table); } //NOSONAR
                catch { }
            }

            queueItemData.CreationTime = queueItemData.CreationTime.ToLocalTime();
            if (queueItemData.DeadlineDate.HasValue)
                queueItemData.DeadlineDate = queueItemData.DeadlineDate.Value.ToLocalTime();
            if (queueItemData.LastRetryTime.HasValue)
                queueItemData.LastRetryTime = queueItemData.LastRetryTime.Value.ToLocalTime();
            if (queueItemData.PostponeDate.HasValue)
                queueItemData.PostponeDate = queueItemData.PostponeDate.Value.ToLocalTime();
            if (queueItemData.ProcessEndTime.HasValue)
                queueItemData.ProcessEndTime = queueItemData.ProcessEndTime.Value.ToLocalTime();
            if (queueItemData.ProcessStartTime.HasValue)
                queueItemData.ProcessStartTime = queueItemData.ProcessStartTime.Value.ToLocalTime();
        }

        /// <inheritdoc/>
        public async Task<QueueItemStatus?> GetQueueItemStatusAsync(int itemId, CancellationToken cancellationToken = default)
        {
            // No version check. Any failure, including a missing connection or an unknown hub
            // method, returns null, so null means either no status or an error.
            try
            {
                return await _connection
                        .InvokeAsync<QueueItemStatus?>(@"GetQueueItemStatus", itemId, cancellationToken);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Needs QueueExtendedV2. The date is sent in UTC, and the cancellation token is not passed
        /// to the hub call.
        /// </summary>
        public async Task PostponeQueueItemAsync(string itemId, DateTime postponeDate, int? priority = null, CancellationToken cancellationToken = default)
        {
            this.VerifyVersion(ApiVersions.QueueExtendedV2);
            postponeDate = postponeDate.ToUniversalTime();
            await _connection.InvokeAsync(@"PostponeElement", itemId, postponeDate, priority)
                .ConfigureAwait(false);
        }

        /// <inheritdoc/>
        public async Task<KeyValuePair<QueueItem, QueueItemData>?> PushElementToQueueAsync(
            string queueName, 
            string data, 
            int priority = 1, 
            DateTime? postponeDate = null, 
            DateTime? deadlineDate = null, 
            string comment = null, 
            string reference = null, 
            bool isReferenceUnique = false,
            Dictionary<string, object> inputData = null,
            System.Data.DataTable table = null,
            int? slaTotal = null,
            CancellationToken cancellationToken = default)
        {
            // Three tiers. QueueExtendedV2 serializes the input dictionary and DataTable to JSON
            // strings, converts dates to UTC and returns the full item. QueueExtended sends dates
            // unconverted and drops inputData, table and slaTotal. The base tier sends only the
            // queue name and data.
            this.VerifyVersion(ApiVersions.Queue);

            KeyValuePair<QueueItem, QueueItemData>? result = null;

            if (MasterVersion >= QueueExtendedV2)
            {
                string serializedInput = null;

                if (inputData != null)
                {
                    serializedInput = JsonConvert.SerializeObject(inputData);
                }

                string serializedTable = null;

                if (table != null)
                {
                    serializedTable = JsonConvert.SerializeObject(table);
                }


                if (postponeDate.HasValue)
                    postponeDate = postponeDate.Value.ToUniversalTime();
                if (deadlineDate.HasValue)
                    deadlineDate = deadlineDate.Value.ToUniversalTime();

                var input = new QueueItemPushApiInputData
                {
                    QueueName = queueName,
                    Data = data,
                    Priority = priority,
                    PostponeDate = postponeDate,
                    DeadlineDate = deadlineDate,
                    Comment = comment,
                    Reference = reference,
                    IsReferenceUnique = isReferenceUnique,
                    InputData = serializedInput,
                    Table = serializedTable,
                    SlaTotal = slaTotal
                };
                
                var element = await _connection.InvokeAsync<JsonElement>(@"PushElementToQueueExtendedV2", input)
                    .ConfigureAwait(false);

                // The V2 reply is expected to be the created item, prepared like a fetched one.
                var queueElement = JsonConvert.DeserializeObject<QueueItemData>(element.ToString());

                PrepareDataFields(queueElement);

                var queueItem = new QueueItem
                {
                    Key = queueElement.Id,
                    Value = queueElement.Data
                };

                result = new KeyValuePair<QueueItem, QueueItemData>(queueItem, queueElement);
            }
            else if (MasterVersion >= QueueExtended)
            {
                var element =  await _connection.InvokeAsync<JsonElement>(@"PushElementToQueueExtended", queueName, data, priority, postponeDate, deadlineDate, comment, reference, isReferenceUnique)
                    .ConfigureAwait(false);

                var item = QueueItemFromJson(element);

                result = new KeyValuePair<QueueItem, QueueItemData>(item, null);
            }
            else
            {
                var element = await _connection.InvokeAsync<JsonElement>(@"PushElementToQueue", queueName, data)
                    .ConfigureAwait(false);

                var item = QueueItemFromJson(element);

                result = new KeyValuePair<QueueItem, QueueItemData>(item, null);
            }

            return result;
        }

        /// <inheritdoc/>
        public async Task<KeyValuePair<QueueItem, QueueItemData>?> PushDraftElementToQueueAsync(
            PushDraftElementToQueueRequest pushDraftElementToQueueRequest,
            CancellationToken cancellationToken = default)
        {
            // Besides the Queue check, Masters below QueueDraft get NotSupportedException; the
            // request object is sent as is.
            this.VerifyVersion(ApiVersions.Queue);
            
            if (MasterVersion >= QueueDraft)
            {
                var element = await _connection.InvokeAsync<JsonElement>(@"PushDraftElementToQueueExt", pushDraftElementToQueueRequest)
                    .ConfigureAwait(false);

                var queueElement = JsonConvert.DeserializeObject<QueueItemData>(element.ToString());

                PrepareDataFields(queueElement);

                var queueItem = new QueueItem
                {
                    Key = queueElement.Id,
                    Value = queueElement.Data
                };

                return new KeyValuePair<QueueItem, QueueItemData>(queueItem, queueElement);
            }

            throw new NotSupportedException();
        }

        public async Task SetCommentForQueueItemAsync(string itemId, string comment, CancellationToken cancellationToken = default)
        {
            // Needs QueueExtendedV2; the cancellation token is not passed to the hub call.
            this.VerifyVersion(ApiVersions.QueueExtendedV2);

            await _connection.InvokeAsync(@"SetCommentForElement", itemId, comment)
                .ConfigureAwait(false);
        }

        /// <inheritdoc/>
        public Task<string> GetValueByIdAsync(int id, CancellationToken cancellationToken = default)
        {
            // These data methods are not async, so validation and version errors are thrown to the
            // caller at call time, not returned inside the task.
            this.VerifyDataId(id);
            this.VerifyVersion(ApiVersions.Data);
            
            return _connection.InvokeAsync<string>(@"GetValueById", id, cancellationToken);
        }

        /// <inheritdoc/>
        public Task<string> GetValueByKeyAsync(string key, CancellationToken cancellationToken = default)
        {
            this.VerifyDataKey(key);
            this.VerifyVersion(ApiVersions.Data);
            
            try
            {
                // The catch only covers synchronous throws, and returns them as a faulted task, so
                // callers see them as they see remote errors.
                return _connection.InvokeAsync<string>(@"GetValueByKey", key, cancellationToken);
            }
            catch (Exception ex)
            {
                return Task.FromException<string>(ex);
            }
        }

        /// <inheritdoc/>
        public Task<string> GetCredentialByIdAsync(int id, CancellationToken cancellationToken = default)
        {
            this.VerifyDataId(id);
            this.VerifyVersion(ApiVersions.DataCredentials);
            
            return _connection.InvokeAsync<string>(@"GetCredentialById", id, cancellationToken);
        }

        /// <inheritdoc/>
        public Task<string> GetCredentialByKeyAsync(string key, CancellationToken cancellationToken = default)
        {
            this.VerifyDataKey(key);
            this.VerifyVersion(ApiVersions.DataCredentials);
            
            return _connection.InvokeAsync<string>(@"GetCredentialByKey", key, cancellationToken);
        }

        /// <inheritdoc/>
        public Task SetValueByIdAsync(int id, string value, CancellationToken cancellationToken = default)
        {
            // Only null is rejected; an empty value is sent to the Master.
            if (value == null) throw new ArgumentNullException(nameof(value));
            this.VerifyDataId(id);
            this.VerifyVersion(ApiVersions.Data);
            
            return _connection.InvokeAsync(@"SetValueById", id, value, cancellationToken);
        }

        /// <inheritdoc/>
        public Task SetValueByKeyAsync(string key, string value, CancellationToken cancellationToken = default)
        {
            if (value == null) throw new ArgumentNullException(nameof(value));
            this.VerifyDataKey(key);
            this.VerifyVersion(ApiVersions.Data);
            
            return _connection.InvokeAsync(@"SetValueByKey", key, value, cancellationToken);
        }

        /// <inheritdoc />
        public Task UpdateDataByIdAsync(int dataId, string value, DataType type, string description = null, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(value, nameof(value));
            ArgumentNullException.ThrowIfNull(type, nameof(type));
            this.VerifyDataId(dataId);
            this.VerifyVersion(ApiVersions.UpdateOrCreateData);

            // Only the id identifies the record here. UpdateOrCreateDataByKeyAsync fills Key
            // instead, and the Master may create the record when the key is unknown.
            var data = new DataModel
            {
                Id = dataId,
                Value = value,
                Description = description,
                Type = type,
            };

            return _connection.InvokeAsync(@"UpdateDataById", data, cancellationToken);
        }

        /// <inheritdoc />
        public Task UpdateOrCreateDataByKeyAsync(string key, string value, DataType type, string description = null, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(value, nameof(value));
            ArgumentNullException.ThrowIfNull(type, nameof(type));
            this.VerifyDataKey(key);
            this.VerifyVersion(ApiVersions.UpdateOrCreateData);

            var data = new DataModel
            {
                Key = key,
                Value = value,
                Description = description,
                Type = type,
            };

            return _connection.InvokeAsync(@"UpdateOrCreateDataByKey", data, cancellationToken);
        }

        #region IDP GPA Commands

        /// <inheritdoc />
        public async Task<string> SendToIDPProcessAsync(string processName, IFormFile file, CancellationToken cancellationToken)
        {
            // Posts the file as multipart form data to api/Idp/Files/<processName> and returns the
            // response body.
            ArgumentException.ThrowIfNullOrEmpty(processName);
            ArgumentNullException.ThrowIfNull(file);

            return await SendHttpIDPRequestWithFileAsync(@"api/Idp/Files/", processName, file, cancellationToken)
                .ConfigureAwait(false);
        }

        /// <inheritdoc />
        public async Task<string> GetFromIDPProcessAsync(string id, CancellationToken cancellationToken)
        {
            ArgumentException.ThrowIfNullOrEmpty(id);

            // Checks the connection and the IDP version before any request is built.
            this.CheckIDPRestrictions();
            
            string fullApiString = BuildFullApiString(@"api/Idp/ResultById/");

            // Leading and trailing backslashes and double quotes are trimmed from the id, so an id
            // copied from a JSON string literal, such as "\"123\"", becomes 123.
            using var request = new HttpRequestMessage(HttpMethod.Get, $@"{ConnectionAddress}{fullApiString}{id.Trim('\\', '"')}");
            request.Headers.Add(@"Authorization", $@"Bearer {_token}");

            return await SendRequestAsync(request, cancellationToken).ConfigureAwait(false);
        }

        /// <inheritdoc />
        public Task<string> RecognizeByTemplateAsync(string templateName, IFormFile file, CancellationToken cancellationToken = default)
        {
            ArgumentException.ThrowIfNullOrEmpty(templateName);
            ArgumentNullException.ThrowIfNull(file);

            return SendHttpIDPRequestWithFileAsync(@"api/Idp/Recognize/", templateName, file, cancellationToken);
        }

        private async Task<string> SendHttpIDPRequestWithFileAsync(string apiString, string apiArgument, IFormFile file, CancellationToken cancellationToken)
        {
            this.CheckIDPRestrictions();
            
            string fullApiString = BuildFullApiString(apiString);

            using var request = new HttpRequestMessage(HttpMethod.Post, $@"{ConnectionAddress}{fullApiString}{apiArgument}");
            request.Headers.Add(@"Authorization", $@"Bearer {_token}");

            using var content = new MultipartFormDataContent();
            // The read stream from the uploaded file is disposed together with the request content
            // when the method returns.
            using var stream = new StreamContent(file.OpenReadStream());
            content.Add(stream, @"file", file.FileName);

            request.Content = content;

            return await SendRequestAsync(request, cancellationToken).ConfigureAwait(false);
        }

        private void CheckIDPRestrictions()
        {
            this.VerifyConnection();
            this.VerifyVersion(ApiVersions.IDP);
        }
        
        private string BuildFullApiString(string apiString)
        {
            if (!ConnectionAddress.EndsWith('/'))
            {
                return @"/" + apiString;
            }

            return apiString;
        }

        /// <summary>
        /// The request already carries an absolute URI, so the new HttpClient needs no base
        /// address. The body is read before the status check, so failures can carry the server's
        /// text.
        /// </summary>
        private async Task<string> SendRequestAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            using var client = new HttpClient();
            using var response = await client.SendAsync(request, cancellationToken).ConfigureAwait(false);

            var message = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                // Only the first CRLF-separated line of an error body goes into the exception; for
                // example "Bad template\r\nmore" gives "Bad template".
                throw new HttpRequestException(message.Split("\r\n")[0]);
            }

            return message;
        }

        #endregion
        
        #region PROJECT HUB METHODS

        [Feature(ProjectHubAgentController, true)]
        public IAsyncEnumerable<byte[]> GetFileAsync(string projectVersionFileId, CancellationToken cancellationToken)
        {
            // Server-to-client stream of archive byte chunks from the project hub. It requires
            // _projectHubConnection to be built, so callers check that it is connected first, as
            // GetPathProjectAsync does.
            return _projectHubConnection.StreamAsync<byte[]>("GetFileAsync", projectVersionFileId, cancellationToken);
        }

        #endregion
    }
}
