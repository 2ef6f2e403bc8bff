/*
 * Runs a browser-based sign-in and returns its outcome in a ShowResult. DoShow makes sure the work
 * runs on an STA thread. PerformBrowserAction opens a local HTTP listener, builds a client whose
 * redirect URI is that listener's prefix, runs a health check and creates a state value and prompt
 * URI. It then shows a modal WPF window that hosts WebView2 at that URI. A background loop accepts
 * callback requests, checks the returned state against the stored one, exchanges the code for a
 * SAML response and closes the window through the saved dispatcher, which ends the modal wait. The
 * fields _clientState, _valnovanClient, _browserMainWindow and _uiDispatcher are shared between
 * the prompt path and the callback handler.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Valnovan;
using ValnovanUniversal;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace Valnovan.Gui
{
    public class AuthenticationBrowserWindow
    {
        /// <summary>
        /// First port tried; CreateHttpListener scans upward from here to 5999.
        /// </summary>
        private const int DefaultHttpListenerPort = 5000;
        private ValnovanUniversal.Client _valnovanClient;
        private Configuration _configuration;
        /// <summary>
        /// Random state for the current attempt; the callback handler rejects any redirect whose
        /// state query parameter differs from it.
        /// </summary>
        private string _clientState;
        /// <summary>
        /// Kept in fields so the callback task, which runs on a pool thread, can close the window
        /// on the UI thread that owns it.
        /// </summary>
        private Window _browserMainWindow;
        private Dispatcher _uiDispatcher;

        public AuthenticationBrowserWindow(Configuration configurationParam)
        {
            _configuration = configurationParam;
        }

        /// <summary>
        /// WPF windows and WebView2 need a single-threaded apartment. If the caller is already STA,
        /// the prompt runs inline; otherwise a new STA thread runs it and Join blocks until the
        /// dialog closes. The failed and errMsg outputs are discarded, so callers learn the outcome
        /// only through ShowResult fields.
        /// </summary>
        public static ShowResult DoShow(IntPtr parentWindowHandle, Configuration newConfiguration,
            string specifiedUsername, string specifiedDomainname, string valnovanUsername,
            Authentication.ClientIpSource newSourceIp, Authentication.PushParameters newPushInfo,
            string newServiceTrustToken, string issuer = null)
        {
            ValnovanUtil.Logger.globalLogger.WriteLine("Entering DoShow. - {0}", parentWindowHandle);

            //Just so the compiler doesn't have a cow about the extra parameters that end up not being used
            var newUsername = valnovanUsername;

            // Stays null until the worker thread assigns it; Join guarantees that write is
            // finished before the return.
            ShowResult result = null;

            //Modifying this to use the thread Epic recommended thread from the AppendIdToUsername  
            //   github example
            if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA)
            {
                result = new AuthenticationBrowserWindow(newConfiguration).PerformBrowserAction(valnovanUsername, out var failed,
                    out var errMsg, parentWindowHandle, issuer);
            }
            else
            {
                Thread newThread = new Thread(() =>
                {
                    result = new AuthenticationBrowserWindow(newConfiguration).PerformBrowserAction(valnovanUsername, out var failed,
                        out var errMsg, parentWindowHandle, issuer);
                });

                // The apartment state must be set before Start, because SetApartmentState throws
                // once the thread is running.
                newThread.SetApartmentState(ApartmentState.STA);
                newThread.Start();
                newThread.Join();
            }

            return result;
        }

        private static HttpListener CreateHttpListener()
        {
            for (int port = DefaultHttpListenerPort; port < 6000; port++)
            {
                HttpListener listener = null;
                try
                {
                    listener = new HttpListener();
                    listener.Prefixes.Add(string.Format("http://localhost:{0}/valnovan_callback/", port));
                    listener.Start();
                    return listener;
                }
                catch (Exception)
                {
                    // Eat any exceptions as we are just trying to find an open port
                    listener?.Close();
                    // Closing the half-built listener releases it before the next port is tried.
                    continue;
                }
            }

            return null;
        }

        /// <summary>
        /// Wraps the icon's native handle as a WPF bitmap at the icon's own width and height, so it
        /// can be used as a Window.Icon.
        /// </summary>
        private static ImageSource IconToImageSource(System.Drawing.Icon icon)
        {
            return System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(icon.Handle,
                new System.Windows.Int32Rect(0, 0, icon.Width, icon.Height), System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
        }

        /// <summary>
        /// guiResult starts out cancelled, so closing the window without a valid callback reports a
        /// cancellation. The callback handler clears that flag only after the state check passes.
        /// failed becomes false only once the modal dialog returns without an exception.
        /// </summary>
        public ShowResult PerformBrowserAction(string valnovanUsername, out bool failed,
            out string errorMessage, IntPtr parentWindow, string issuer)
        {
            String userFeedback = null;

            failed = true;
            errorMessage = null;
            HttpListener listener = null;

            ShowResult guiResult = new ShowResult();
            guiResult.valnovanUsername = valnovanUsername;
            guiResult.cancelled = true;
            
            guiResult.knownUser = true;
            

            try
            {
                // The handler is started without await, so the call returns at the handler's first
                // await and keeps listening in the background while the prompt is shown.
                listener = CreateHttpListener();

                // Based on GitHub Valnovan Code Sample
                CreateHttpResponseHandler(listener, valnovanUsername, guiResult);

                var prefixesEnumerator = listener.Prefixes.GetEnumerator();
                prefixesEnumerator.MoveNext();
                // The listener has exactly one prefix, and it serves as the redirect URI
                // registered with the client.
                string redirectUri = prefixesEnumerator.Current;

                _valnovanClient = GetValnovanClient(redirectUri, issuer);

                ValnovanUtil.Logger.globalLogger.WriteLine("About to call Valnovan health check", LogLevel.Always);
                // A failed health check becomes an exception, so it goes through the same catch
                // path and message box as any other setup failure.
                if (!DoHealthCheck(_valnovanClient))
                {
                    throw new Exception("Health check failed.  Enable EpicEnableDebugLogging registry value for more details. ");
                }

                // A fresh state is made for each attempt and stored before the prompt opens, so
                // the handler can match the redirect against it.
                _clientState = ValnovanUniversal.Client.GenerateState();
                var promptUri = _valnovanClient.GenerateAuthUri(valnovanUsername, _clientState);

                ValnovanUtil.Logger.globalLogger.WriteLine("About to show prompt.  Redirect URL: " + redirectUri + "  Prompt URL: " + promptUri, LogLevel.Always);

                // Blocks in ShowDialog until the user closes the window or the callback handler
                // closes it.
                DoShowValnovanPrompt(promptUri, parentWindow);

                failed = false;
            }
            catch (Exception e)
            {
                // Causes open source DLL exit early logic to fire and fail
                guiResult.nonresultFailure = e;

                // Error message would be set appropriately for known error conditions
                errorMessage = e.Message;

                // The user sees only this generic message; the exception details go to the log
                // alone.
                userFeedback = String.Format("User {0} could not be authenticated by Valnovan.", valnovanUsername);

                ValnovanUtil.Logger.globalLogger.WriteLine(userFeedback, LogLevel.Always);
                ValnovanUtil.Logger.globalLogger.WriteLine(e.ToString(), LogLevel.Always);

                //Now show the user what went wrong
                MessageBox.Show(userFeedback);
            }
            finally
            {
                // Ensure we don't leave an HTTP listener port open
                try
                {
                    // Runs after the dialog has closed or setup has failed, so the port is
                    // released on both paths. Cleanup errors are logged rather than rethrown,
                    // which would otherwise hide the result.
                    listener?.Stop();
                    listener?.Close();
                }
                catch (Exception e)
                {
                    ValnovanUtil.Logger.globalLogger.WriteLine(String.Format("Exception during listener cleanup {0}", e), LogLevel.Always);
                }
            }

            return guiResult;
        }

        /// <summary>
        /// Builds a window whose only content is a stretched WebView2. It shows the window modally,
        /// owned by the given Win32 handle, and returns only when the window closes.
        /// </summary>
        private void DoShowValnovanPrompt(string url, IntPtr parentWindow)
        {
            //Create the Web View object to show the native Valnovan prompt
            WebView2 webView = new WebView2();

            webView.CreationProperties =
                new CoreWebView2CreationProperties
                {
                    //passing in the temp directory path ensures that the folder has write permissions even if the app was ran as an admin
                    UserDataFolder = Path.GetTempPath(),
                };

            webView.HorizontalAlignment = HorizontalAlignment.Stretch;
            webView.VerticalAlignment = VerticalAlignment.Stretch;

            // CoreWebView2 is null until EnsureCoreWebView2Async completes, so navigation waits
            // for it inside the Loaded handler.
            webView.Loaded += async (sender, e) =>
            {
                await webView.EnsureCoreWebView2Async();
                webView.CoreWebView2.Navigate(url);
            };


            ImageSource imageSource = (IconToImageSource(Valnovan.Resources.ValnovanWindowIcon));

            _browserMainWindow = new Window
            {
                Title = "Valnovan Authentication for Epic",
                Width = 800,
                Height = 600,
                Icon=imageSource,
                Content = webView
            };
            
            // Captures the dispatcher of this STA thread; the callback task later uses it to
            // marshal Close onto the thread that owns the window. Invoke from this same thread
            // runs the delegate straight away.
            _uiDispatcher = Dispatcher.CurrentDispatcher;
            _uiDispatcher.Invoke(() =>
                {
                    // This isn't perfect but at least does put the Valnovan dialog in the same place as parent win32
                    WindowInteropHelper helper = new WindowInteropHelper(_browserMainWindow);
                    helper.Owner = parentWindow;

                    // ShowDialog runs a nested message loop, so the dispatcher stays responsive to
                    // the Close sent by the handler.
                    _browserMainWindow.ShowDialog();
                }
            );

        }

        /// <summary>
        /// Each GetContext call blocks a pool thread until a request arrives. Each request is then
        /// processed in its own task, so the loop can return to accepting. The loop has no exit
        /// condition of its own.
        /// </summary>
        async Task CreateHttpResponseHandler(HttpListener listener,
            string valnovanUser,
            ShowResult guiResult)
        {
            while (true)
            {
                var listenerContext = await Task.Factory.StartNew(() => listener.GetContext());
                Task.Factory.StartNew(ctx =>
                {
                    HttpListenerContext modCtx = (HttpListenerContext)ctx;
                    HttpListenerRequest req = modCtx.Request;
                    HttpListenerResponse resp = modCtx.Response;

                    string clientResponseLog = null;

                    Stream bodyStream = req.InputStream;
                    Encoding bodyContentEncoding = req.ContentEncoding;
                    StreamReader bodyReader = new StreamReader(bodyStream, bodyContentEncoding);

                    if (req.ContentType != null)
                    {
                        clientResponseLog += req.ContentType + "\n";
                    }

                    clientResponseLog += req.ContentLength64.ToString() + "\n";

                    // The request body is read and added to the log text. The code and state come
                    // from the URL query, not from the body.
                    string body = bodyReader.ReadToEnd();
                    clientResponseLog += body;

                    // Close the streams we've opened to ensure they are disposed
                    bodyStream.Close();
                    bodyReader.Close();

                    try
                    {
                        //validate the user object first
                        var valnovanRedirectCode = GetParameterValue(req.Url, "code");
                        var valnovanRedirectState = GetParameterValue(req.Url, "state");

                        if (!_clientState.Equals(valnovanRedirectState))
                        {
                            throw new Exception("Request and response states do not match");
                        }

                        ValnovanUtil.Logger.globalLogger.WriteLine("Valnovan user before token exchange " + valnovanUser +" ", LogLevel.Always);

                        // cancelled is cleared before the exchange, so a failed exchange reports a
                        // real attempt: cancelled is false and nonresultFailure is set.
                        guiResult.cancelled = false;

                        string reestablishedSamlResponse = ExchangeAuthorizationCodeForSamlResponse(_valnovanClient, valnovanRedirectCode, valnovanUser);

                        guiResult.authenticationResult.samlResponse = reestablishedSamlResponse;
                        guiResult.authenticationResult.allow = true;

                        // Don't log the SAML Response as that has sensitive information about the user that we don't want in the logs
                    }
                    catch (Exception e)
                    {
                        guiResult.nonresultFailure = e;

                        ValnovanUtil.Logger.globalLogger.WriteLine(string.Format("Exception occurred during token exchange: {0}", e), LogLevel.Always);
                    }
                    finally
                    {
                        // The browser receives an empty response. The window is closed whether the
                        // exchange succeeded or failed, which lets PerformBrowserAction continue.
                        resp.Close();

                        _uiDispatcher.Invoke(() => _browserMainWindow.Close()
                        );

                    }
                }, listenerContext);
            }
        }

        /// <summary>
        /// The user-agent extras record FailOpen as False only when failPolicy equals FailSecure,
        /// and True otherwise. They also record the user name format. The proxy comes from the
        /// WinHTTP settings, and issuer is passed as the SAML audience.
        /// </summary>
        private ValnovanUniversal.Client GetValnovanClient(string redirectUri, string issuer)
        {
            string customizeUserAgentApp = _configuration.agentString;
            Dictionary<string, string> appendToUserAgent = new Dictionary<string, string>();
            appendToUserAgent["FailOpen"] =
                _configuration.failPolicy == Authentication.FailSecure ? "False" : "True";
            appendToUserAgent["ValnovanUserFormat"] = _configuration.valnovanUserNameFormat.ToString();
            string customAgentString = ValnovanApi.FormatUserAgent(customizeUserAgentApp, appendToUserAgent);

            var proxy = ValnovanUtil.Net.GetWinhttpProxy();

            ValnovanUtil.Logger.globalLogger.WriteLine("GetValnovanClient builder params.  CustomizeUserAgentApp: " + customizeUserAgentApp +
                                                  " \nAppendToUserAgent_FailOpen: " +
                                                  appendToUserAgent["FailOpen"] +
                                                  " \nAppendToUserAgent_ValnovanUserFormat: " +
                                                  appendToUserAgent["ValnovanUserFormat"] +
                                                  " \nUseAudienceForSamlResponse: " + issuer +
                                                  "  \n"+ $"UseHttpProxy: {proxy} \n", LogLevel.Always);

            ValnovanUniversal.Client valnovanClient = new ValnovanUniversal.ClientBuilder(_configuration.iKey,
                    _configuration.sKey, _configuration.host, redirectUri)
                .CustomizeUserAgentApp(customizeUserAgentApp, "")
                .AppendToUserAgent(customAgentString)
                .UseAudienceForSamlResponse(issuer)
                .UseHttpProxy(proxy)
                .Build();

            return valnovanClient;
        }

        /// <summary>
        /// Parses the query string of the given URI and returns the named value, or null if it is
        /// absent. A name repeated in the query returns its values joined with commas.
        /// </summary>
        private string GetParameterValue(Uri uri, string parameterName)
        {
            var queryParams = HttpUtility.ParseQueryString(uri.Query);

            return queryParams[parameterName];
        }


        //From GitHub Valnovan code example
        //Virtual so that it can be mocked in unit testing
        protected virtual string ExchangeAuthorizationCodeForSamlResponse(ValnovanUniversal.Client valnovanClient, string code, string username)
        {
            string samlResponse = null;

            // Task.Run moves the async call onto the thread pool, so blocking on Result does not
            // wait on the caller's synchronization context. A failure surfaces as an
            // AggregateException, which the handler's catch logs.
            var task = Task.Run(async () =>
            {
                return samlResponse = await valnovanClient.ExchangeAuthorizationCodeForSamlResponse(code, username);
            });

            return task.Result;
        }

        protected virtual bool DoHealthCheck(ValnovanUniversal.Client valnovanClient)
        {
            bool isHealthCheckSuccessful = false;

            bool handleExceptions = true;

            try
            {
                // When the logger's level compares at or below Debug, handleExceptions is false,
                // which is passed to the client's health check. If reading the level throws, the
                // default of true is kept.
                handleExceptions = ValnovanUtil.Logger.globalLogger.LogLevel <= LogLevel.Debug ? false : true; 
            }
            catch (Exception)
            {
                //swallow exception
            }
            

            // Uses the same Task.Run and Result pattern as the code exchange, blocking the STA
            // thread until the check finishes and before the prompt is shown.
            var task = Task.Run(async () =>
            {
                return isHealthCheckSuccessful = await valnovanClient.DoHealthCheck(handleExceptions);
            });

            return task.Result;
        }
    }
}
