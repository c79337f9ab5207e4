/*
 * Streams browser events from the host to a channel reader. Start builds a new unbounded channel
 * and cancellation source, then runs a background loop. That loop sends one start request, then
 * polls with a check request every 250 ms, turns each matching reply into a CatchEventArgs and
 * writes it to the channel. Stop and Dispose cancel the loop and complete the channel, and the
 * loop's finally block then sends a stop request. Events can be read only after Start, and each
 * request this class sends carries the host's instance id as its pipe name.
 */
using CodeContractor;
using EvvivioRpa.Helpers.Pipes.Services;
using System.Buffers;
using System.IO.Pipes;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using Web.Core;
using Web.Core.Browsers.Chromium;
using Activities.Web.Core.HostExchangeData;
using Activities.Web.Core.Rpc;
using BR.Extensions;
using Splat;

namespace Activities.Web.Core.EventCatcher
{
    /// <summary>
    /// The CoreBrowserElementSelector
    /// </summary>
    internal sealed partial class CoreBrowserElementSelector : IElementSelector
    {
        /// <summary>
        /// Resolved from Splat's current locator when the selector is constructed; the start, check
        /// and stop requests all go through this one service.
        /// </summary>
        private readonly IWebHostMessageService _webHostMessageService = Locator.Current.GetRequiredService<IWebHostMessageService>();

        private readonly Regex _regexFullHtml = GenerateRegexFullHtml();
        private readonly Regex _regexEmptyFullHtml = GenerateRegexEmptyFullHtml();
        private const int DefaultTimeout = 1000;
        /// <summary>
        /// Replaced by each Start and null before the first one, which is why Events throws until
        /// Start has run.
        /// </summary>
        private Channel<CatchEventArgs>? _channel;
        private CancellationTokenSource? _clientCancellationTokenSource;
        private bool _disposed;

        /// <inheritdoc/>
        public ChannelReader<CatchEventArgs> Events
        {
            get
            {
                ObjectDisposedException.ThrowIf(_disposed, this);

                var events = _channel?.Reader;
                if (events is null)
                {
                    throw new InvalidOperationException("Selector has not been started.");
                }

                return events;
            }
        }
        /// <inheritdoc/>
        public void Start(bool calledFromRecorder, BrowserType browserType)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);

            // Unbounded, so the loop's writes never wait for space; events pile up in memory until
            // a reader drains them. Several readers and writers are allowed.
            var channelOptions = new UnboundedChannelOptions
            {
                SingleReader = false,
                SingleWriter = false,
            };
            _channel = Channel.CreateUnbounded<CatchEventArgs>(channelOptions);
            _clientCancellationTokenSource = new CancellationTokenSource();

            try
            {
                CancellationToken cancellationToken = _clientCancellationTokenSource.Token;
                _webHostMessageService.ManualReset();
                // The loop runs detached and its task is not kept, so a failing loop reports to
                // readers by completing the channel with the exception. The instance id doubles as
                // the pipe name of every request the loop builds.
                Task.Run(() => RunClientAsync(_channel.Writer, _webHostMessageService.GetInstanceId(), calledFromRecorder, cancellationToken), cancellationToken);
            }
            catch (Exception ex)
            {
                _channel.Writer.TryComplete(ex);
                _clientCancellationTokenSource.Cancel();
                _clientCancellationTokenSource.Dispose();
                throw;
            }
        }
        /// <inheritdoc/>
        public void Stop()
        {
            ObjectDisposedException.ThrowIf(_disposed, this);

            // Cancelling before completing the writer means the loop's catch filter no longer
            // matches, so the channel ends normally rather than faulted; the loop's finally still
            // sends the stop request.
            _clientCancellationTokenSource?.Cancel();
            _channel?.Writer.TryComplete();
        }

        /// <summary>
        /// Dispose
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            // Cancelling ends the polling loop as Stop does, also when Stop was not called; a
            // source that Stop or a failed Start already cancelled is left as it is.
            if (_clientCancellationTokenSource?.IsCancellationRequested == false)
            {
                _clientCancellationTokenSource.Cancel();
            }
            _clientCancellationTokenSource?.Dispose();

            _channel?.Writer.TryComplete();

            _disposed = true;
        }

        /// <summary>
        /// Runs until cancelled or until a request, parse or write fails. Each pass asks for one
        /// event and yields at most one CatchEventArgs; a reply that lacks the expected shape is
        /// dropped without notice.
        /// </summary>
        private async Task RunClientAsync(ChannelWriter<CatchEventArgs> writer, string pipeName, bool calledFromRecorder, CancellationToken cancellationToken)
        {
            try
            {
                StartEventCatcherFunction startEventCatcherFunction = new StartEventCatcherFunction(pipeName, 0, DefaultTimeout)
                {
                    CalledFromRecorder = calledFromRecorder
                };

                await _webHostMessageService.SendMessageAndWaitAsync(startEventCatcherFunction.ToJsonString(), cancellationToken);

                while (true)
                {
                    CheckForEventFunction checkForEventFunction = new CheckForEventFunction(pipeName, 0, DefaultTimeout)
                    {
                        LCtrlPressed = ChromiumEventCatcher.LCtrlPressed
                    };

                    string jsonString = await _webHostMessageService.SendMessageAndWaitSourceAsync(checkForEventFunction.ToJsonString(), cancellationToken);

                    JsonDocument document;
                    string fullHtml = string.Empty;
                    // A well-formed reply parses on the first try and fullHtml stays empty. If
                    // parsing throws, the fullHtml value is cut out and the rest is parsed again;
                    // a second failure leaves the loop through the outer catch.
                    try
                    {
                        document = JsonDocument.Parse(jsonString);
                    }
                    catch
                    {
                        (string fixedJson, string? fullHtmlTemp) = SeparateFullHtml(jsonString);

                        fullHtml = fullHtmlTemp ?? string.Empty;
                        document = JsonDocument.Parse(fixedJson);
                    }

                    JsonElement root = document.RootElement;

                    // An event is written only when message is a non-empty object whose eventType
                    // Enum.TryParse accepts, matched case-sensitively. Because TryGetString
                    // returns numbers as raw text, eventType 2 parses as enum value 2; a missing
                    // or boolean eventType gives null and the reply is skipped.
                    if (root.ValueKind == JsonValueKind.Object &&
                        root.TryGetProperty("message", out JsonElement message) &&
                        message.ValueKind == JsonValueKind.Object &&
                        message.EnumerateObject().Any() &&
                        Enum.TryParse(TryGetString(message, "eventType"), out EventType eventType))
                    {
                        // A fullHtml read from the parsed document wins. The regex-extracted text
                        // is used only when that value is null or empty, which is the case after
                        // the fallback path blanked it.
                        string? parsedFullHtml = TryGetString(message, "fullHtml");

                        CatchEventArgs args = new CatchEventArgs(eventType)
                        {
                            URL = TryGetString(message, "url"),
                            ElementId = TryGetString(message, "elementId"),
                            ElementClass = TryGetString(message, "elementClass"),
                            ElementName = TryGetString(message, "elementName"),
                            FullHTML = string.IsNullOrEmpty(parsedFullHtml) ? fullHtml : parsedFullHtml,
                            XPathToElement = TryGetString(message, "xPathToElement"),
                            AbsoluteXPathToElement = TryGetString(message, "absoluteXPathToElement"),
                            Keys = TryGetString(message, "keys")
                        };

                        await writer.WriteAsync(args, cancellationToken);
                    }

                    document.Dispose();
                    // delay 250 ms
                    await Task.Delay(250, cancellationToken);
                }
            }
            catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
            {
                // Reached only for failures while not cancelled, and leaves the channel faulted.
                // Cancellation exceptions bypass this block, since Stop and Dispose complete the
                // channel themselves.
                writer.TryComplete(ex);
            }
            finally
            {
                StopEventCatcherFunction stopEventCatcherFunction = new StopEventCatcherFunction(pipeName, 0, DefaultTimeout)
                {
                    CalledFromRecorder = calledFromRecorder
                };

                // Runs after success, failure and cancellation alike; CancellationToken.None keeps
                // the token that just ended the loop from also cancelling the stop request.
                await  _webHostMessageService.SendMessageAndWaitSourceAsync(stopEventCatcherFunction.ToJsonString(), CancellationToken.None);
            }
        }

        /// <summary>
        /// Used when a reply is not valid JSON, for example because the fullHtml value holds a raw
        /// line break or a bad escape. For {"fullHtml":"a\xb"} it returns {"fullHtml":""} together
        /// with the raw text a\xb, escapes left as they are. Only the first match is extracted, but
        /// every fullHtml value is blanked. Whitespace-only input comes back unchanged with an
        /// empty string.
        /// </summary>
        private (string fixedJsonString, string? fullHtml) SeparateFullHtml(string responseJson)
        {
            if (string.IsNullOrEmpty(responseJson.Trim()))
                return (responseJson, "");

            Match match = _regexFullHtml.Match(responseJson);

            var fullHtml = match.Success ? match.Groups["fullHtml"].Value : string.Empty;

            string fixedJson = _regexEmptyFullHtml.Replace(responseJson, "$1$2");
            return (fixedJson, fullHtml);
        }

        private static INativeMessagingHost GetNativeMessagingHost(Stream stream)
        {
            return new JsonRpcNativeMessagingHost(StreamJsonRpc.JsonRpc.Attach(stream));
        }

        private static async Task<Stream> CreateClientStreamAsync(string pipeName, CancellationToken cancellationToken)
        {
            var clientStream = new NamedPipeClientStream(
                    serverName: ".",
                    pipeName: pipeName,
                    direction: PipeDirection.InOut);

            try
            {
                await clientStream.ConnectAsync(cancellationToken);
                return clientStream;
            }
            catch
            {
                await clientStream.DisposeAsync();
                throw;
            }
        }

        /// <summary>
        /// Returns string values as they are and numbers as their raw JSON text, so 1.50 comes back
        /// as "1.50"; a missing property or any other kind, such as true, null or an object, gives
        /// null.
        /// </summary>
        private static string? TryGetString(JsonElement element, string propertyName)
        {
            if (element.TryGetProperty(propertyName, out JsonElement prop) && prop.ValueKind == JsonValueKind.String)
            {
                return prop.GetString();
            }

            if (element.TryGetProperty(propertyName, out JsonElement numberProp) && numberProp.ValueKind == JsonValueKind.Number)
            {
                return numberProp.GetRawText();
            }

            return null;
        }

        [GeneratedRegex("\"fullHtml\"\\s*:\\s*\"(?<fullHtml>(?:\\\\.|[^\"\\\\])*)\"")]
        private static partial Regex GenerateRegexFullHtml();

        /// <summary>
        /// Matches the same span as the pattern above, but groups 1 and 2 keep the key with its
        /// opening quote and the closing quote, so replacing with $1$2 empties the value.
        /// </summary>
        [GeneratedRegex("(\"fullHtml\"\\s*:\\s*\")(?:(?:\\\\.)|[^\"\\\\])*(\")")]
        private static partial Regex GenerateRegexEmptyFullHtml();
    }
}
