/*
 * Runs a desktop host that opens an app service connection to its own package and answers JSON
 * requests to list and fetch certificates, sign a digest and enter a PIN. A background thread
 * opens the connection and attaches handlers, while the main thread runs a form-less message loop
 * until Application.Exit. Each request is dispatched on its numeric command to a handler that
 * returns one JSON string under "message". Initialize must precede the certificate operations. PIN
 * characters accumulate across requests; once an operation reports a missing or invalid PIN for a
 * module, the next operation hands that buffer to the utility for that module.
 */
using System;
using System.Collections.Generic;
using Windows.ApplicationModel.AppService;
using Windows.Foundation;
using Windows.Foundation.Collections;
using System.Web.Script.Serialization;
using System.Security.Cryptography.X509Certificates;
using System.Linq;
using Windows.ApplicationModel;
using System.Threading;
using System.Windows.Forms;
using HermesNativeHost;

namespace PasswordInputProtection
{
    /// <summary>
    /// Holds the per-process signing session: the configuration from Initialize, the cached
    /// utility, the PIN buffer and the error state echoed in responses.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Static so the request handlers can reach it; it is assigned on the background thread in
        /// ThreadProc.
        /// </summary>
        private static AppServiceConnection connection = null;

        // command definitions
        private const int UNKNOWN_COMMAND = -1;
        /// <summary>
        /// Command ids are compared with the integer parsed from the request's command field. Any
        /// other number, or a value that does not parse, gets the error reply built with
        /// UNKNOWN_COMMAND.
        /// </summary>
        private const int INITIALIZE_COMMAND = 0;
        private const int EXIT_HOST_COMMAND = 1;
        private const int LIST_CERTIFICATES_COMMAND = 2;
        private const int SET_PIN_COMMAND = 3;
        private const int GET_CERTIFICATE_COMMAND = 4;
        private const int SIGN_PKCS1_COMMAND = 5;
        private const int ADD_PIN_CHAR_COMMAND = 6;
        private const int DELETE_PIN_CHAR_COMMAND = 7;
        private const int ECHO_COMMAND = 8;


        /// <summary>
        /// Configuration set by Initialize. The first three values are passed to the
        /// DigitalSignatureUtilCapi constructor, and caSubjectNames is passed to its
        /// ListCertificates call.
        /// </summary>
        private string signature = String.Empty;
        private string domains = String.Empty;
        private string currentDomain = String.Empty;
        private string caSubjectNames = String.Empty;

        /// <summary>
        /// pinModuleName names the module that the last operation reported a missing or invalid PIN
        /// for. pin holds the characters received since LoadPin last handed the buffer over.
        /// </summary>
        private string pinModuleName = String.Empty;
        private string pin = String.Empty;
        /// <summary>
        /// Starts true and is reported as true until SetPinModuleName first runs.
        /// </summary>
        private bool invalidPin = true;

        /// <summary>
        /// Built lazily by GetDigitalSignatureUtil and reset to null by Initialize.
        /// </summary>
        private DigitalSignatureUtilCapi digSigUtil = null;
        /// <summary>
        /// Gates the list, get and sign operations; it becomes true only in Initialize.
        /// </summary>
        private bool initialized = false;

        private bool missingPin = false;

        /// <summary>
        /// Copies of the utility's last error, refreshed after each operation and echoed in
        /// responses. While no utility exists they keep their previous values, which start at
        /// NO_ERROR_DS.
        /// </summary>
        private DigitalSignatureError lastError = DigitalSignatureError.NO_ERROR_DS;
        private Int64 lastLowLevelError = 0;
        private string lastErrorMessage = String.Empty;


        /// <summary>
        /// The body is empty, so the Log calls throughout produce no output.
        /// </summary>
        private static void Log(string msg)
        {
        }

        /// <summary>
        /// Marks the main thread as single-threaded apartment, as Windows Forms expects for the
        /// thread that runs Application.Run.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // Runs on an instance so the handlers can share the session fields.
            Program p = new Program();
            p.InstanceMain(args);
        }

        void InstanceMain(string[] args)
        {
            // The connection is opened on a separate thread while this thread blocks in the
            // message loop.
            Thread thread = new Thread(ThreadProc);
            thread.Start();

            Console.ForegroundColor = ConsoleColor.Yellow;


            Log("*****************************");
            Log("**** Classic desktop app ****");
            Log("*****************************");

            // Runs a message loop without a form. It returns only after Application.Exit, which
            // keeps the process alive to serve requests.
            Application.Run();
        }

        /// <summary>
        /// Handlers are attached before OpenAsync, so requests that arrive as soon as the
        /// connection opens are dispatched. The status only selects a console color and a log line,
        /// so a failed open leaves the message loop running.
        /// </summary>
        async void ThreadProc()
        {
            // open the connection to the app service that forwards the requests
            connection = new AppServiceConnection();
            connection.AppServiceName = "NativeMessagingHostInProcessService";
            // Targets a service in the same package as this process.
            connection.PackageFamilyName = Package.Current.Id.FamilyName;

            connection.RequestReceived += Connection_RequestReceived;
            connection.ServiceClosed += Connection_ServiceClosed;

            AppServiceConnectionStatus status = await connection.OpenAsync();

            switch (status)
            {
                case AppServiceConnectionStatus.Success:
                    Console.ForegroundColor = ConsoleColor.Green;
                    Log("Connection established - waiting for requests");
                    Log("");
                    break;
                case AppServiceConnectionStatus.AppNotInstalled:
                    Console.ForegroundColor = ConsoleColor.Red;
                    Log("The app AppServicesProvider is not installed.");
                    break;
                case AppServiceConnectionStatus.AppUnavailable:
                    Console.ForegroundColor = ConsoleColor.Red;
                    Log("The app AppServicesProvider is not available.");
                    break;
                case AppServiceConnectionStatus.AppServiceUnavailable:
                    Console.ForegroundColor = ConsoleColor.Red;
                    Log(String.Format("The app AppServicesProvider is installed but it does not provide the app service {0}.", connection.AppServiceName));
                    break;
                case AppServiceConnectionStatus.Unknown:
                    Console.ForegroundColor = ConsoleColor.Red;
                    Log(String.Format("An unkown error occurred while we were trying to open an AppServiceConnection."));
                    break;
            }
        }

        /// <summary>
        /// Ends the message loop when the service closes, which lets Main return.
        /// </summary>
        private void Connection_ServiceClosed(AppServiceConnection sender, AppServiceClosedEventArgs args)
        {
            Application.Exit();
        }

        /// <summary>
        /// Collects the subjects of certificates in the current user's personal store that have a
        /// private key, are valid now, allow signing, and carry neither subject marker checked
        /// below. Subjects are joined with '|', so two matches give "CN=a|CN=b" and none give an
        /// empty string.
        /// </summary>
        static string ListarCertificados()
        {
            List<string> certificatesList = new List<string>();

            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            try
            {
                store.Open(OpenFlags.ReadOnly);
                X509Certificate2Enumerator enumerator = store.Certificates.GetEnumerator();
                while (enumerator.MoveNext())
                {
                    X509Certificate2 cert = enumerator.Current;

                    if (!cert.HasPrivateKey)
                        continue;

                    // Skips certificates that are not yet valid or have already expired.
                    if (cert.NotAfter < DateTime.Now || cert.NotBefore > DateTime.Now)
                        continue;

                    // Only the first key usage extension is examined. A certificate without one is
                    // not filtered on key usage.
                    X509KeyUsageExtension keyUsage = null;
                    X509ExtensionEnumerator extEnumerator = cert.Extensions.GetEnumerator();
                    while (extEnumerator.MoveNext())
                    {
                        keyUsage = extEnumerator.Current as X509KeyUsageExtension;
                        if (keyUsage != null)
                            break;
                    }

                    // Rejects the certificate only when neither the NonRepudiation bit nor the
                    // DigitalSignature bit is set.
                    if (keyUsage != null && 0 == (keyUsage.KeyUsages & (X509KeyUsageFlags.NonRepudiation | X509KeyUsageFlags.DigitalSignature)))
                    {
                        continue;
                    }

                    string subject = cert.Subject;

                    // Excludes subjects that contain either marker. Upper-casing the subject first
                    // makes the match case-insensitive.
                    if (!subject.ToUpper().Contains("(AUTENTICACION)") && !subject.ToUpper().Contains("[A]"))
                    {

                        certificatesList.Add(cert.Subject);

                    }

                }
            }
            catch (Exception)
            {

            }

            // Any exception in the loop is swallowed, so the result holds only the subjects
            // gathered before it.
            return String.Join("|", certificatesList);
        }

        /// <summary>
        /// Builds the short reply: command, error, message and portClientName, serialized to JSON
        /// and stored under the single key "message". The handlers that report PIN and error state
        /// build a larger object in the same way.
        /// </summary>
        private ValueSet CreateNativeMessage(int command, bool error, string message, string portClientName)
        {
            var serializer = new JavaScriptSerializer();

            message = serializer.Serialize(new
            {
                command = command,
                error = error,
                message = message,
                portClientName = portClientName
            });

            var returnMessage = new ValueSet();
            returnMessage.Add("message", message);

            return returnMessage;
        }


        /// <summary>
        /// Only the first entry of the incoming ValueSet is read, and its value must be a JSON
        /// object. Every path reads portClientName, so a request without it, or without command,
        /// throws from the dictionary indexer.
        /// </summary>
        private void Connection_RequestReceived(AppServiceConnection sender, AppServiceRequestReceivedEventArgs args)
        {
            // retrieve the message received and the corresponding value
            string message = args.Request.Message.First().Key;
            string value = args.Request.Message.First().Value.ToString();

            // print the message

            Console.ForegroundColor = ConsoleColor.Cyan;

            Log(String.Format("Received message '{0}' with value '{1}'", message, value));


            JavaScriptSerializer serializer = new JavaScriptSerializer();
            // The cast fails for JSON that is not an object, such as an array.
            var commandObj = (IDictionary<string, object>)serializer.DeserializeObject(value);

            int command = UNKNOWN_COMMAND;
            // The command value goes through ToString before parsing, so both 5 and "5" parse,
            // while "abc" becomes UNKNOWN_COMMAND.
            if (!int.TryParse(commandObj["command"].ToString(), out command))
            {
                command = UNKNOWN_COMMAND;
            }

            ValueSet newValue = null;

            switch (command)
            {
                case INITIALIZE_COMMAND:
                    Log("certificados received");
                    newValue = Initialize(commandObj);
                    break;
                case LIST_CERTIFICATES_COMMAND:
                    Log("LIST_CERTIFICATES_COMMAND received");
                    newValue = ListCertificates(commandObj);
                    break;
                case GET_CERTIFICATE_COMMAND:
                    Log("GET_CERTIFICATE_COMMAND received");
                    newValue = GetCertificate(commandObj);
                    break;
                case SET_PIN_COMMAND:
                    Log("SET_PIN_COMMAND received");
                    newValue = SetPin(commandObj);
                    break;
                case ADD_PIN_CHAR_COMMAND:
                    Log("ADD_PIN_CHAR_COMMAND received");
                    newValue = ProcessPinChar(commandObj);
                    break;
                case DELETE_PIN_CHAR_COMMAND:
                    Log("DELETE_PIN_CHAR_COMMAND received");
                    newValue = DeletePinChar(commandObj);
                    break;
                case SIGN_PKCS1_COMMAND:
                    Log("SIGN_PKCS1_COMMAND received");
                    newValue = SignPkcs1(commandObj);
                    break;
                case ECHO_COMMAND:
                    Log("echo received");
                    // Echoes the request's message back unchanged.
                    newValue = CreateNativeMessage(ECHO_COMMAND, false, commandObj["message"].ToString(), commandObj["portClientName"].ToString());
                    break;
                case EXIT_HOST_COMMAND:
                    // The reply is still built and sent below after the exit is requested.
                    newValue = CreateNativeMessage(EXIT_HOST_COMMAND, false, "ok", commandObj["portClientName"].ToString());
                    Application.Exit();
                    break;
                // Leaves newValue null so the unknown-command reply below is sent. For example,
                // command 9 yields an error whose message ends in 9.
                default:
                    Log(command.ToString());
                    break;

            }

            // Reached only from the default branch, since every handler above returns a non-null
            // ValueSet.
            if (newValue == null)
            {
                newValue = CreateNativeMessage(UNKNOWN_COMMAND, true, "Comando desconocido: " + command.ToString(), commandObj["portClientName"].ToString());
            }

            // return a response
            var responseStatusDelegate = args.Request.SendResponseAsync(newValue);
            // The completion handler ignores the response status, so a failed send goes
            // unreported.
            responseStatusDelegate.Completed += (IAsyncOperation<AppServiceResponseStatus> p, Windows.Foundation.AsyncStatus s) =>
            {
                return;
            };
        }

        /// <summary>
        /// Removes the last buffered PIN character, so "123" becomes "12"; an empty buffer stays
        /// empty. The reply carries the error and PIN state from the last utility operation, not
        /// from this edit.
        /// </summary>
        private ValueSet DeletePinChar(IDictionary<string, object> valueList)
        {
            if (pin.Length > 0)
                pin = pin.Substring(0, pin.Length - 1);

            if (digSigUtil != null)
            {
                lastError = digSigUtil.LastError;
                lastLowLevelError = digSigUtil.LastLowLevelError;
                lastErrorMessage = digSigUtil.LastErrorMessage;
            }

            // Same shape as the certificate replies, minus their result field. invalidPinRetries
            // is 0 until a utility exists.
            var object2Return = new
            {
                command = DELETE_PIN_CHAR_COMMAND,
                error = lastError != DigitalSignatureError.NO_ERROR_DS,
                message = lastErrorMessage,
                errType = (int)lastError,
                errLowLevel = lastLowLevelError,
                pinModuleName = pinModuleName,
                missingPin = missingPin,
                invalidPin = invalidPin,
                pinLength = pin.Length,
                invalidPinRetries = (digSigUtil == null ? 0 : digSigUtil.InvalidPinRetries(pinModuleName)),
                portClientName = valueList["portClientName"]
            };

            var serializer = new JavaScriptSerializer();

            var returnMessage = new ValueSet();
            returnMessage.Add("message", serializer.Serialize(object2Return));

            return returnMessage;
        }

        private ValueSet ProcessPinChar(IDictionary<string, object> valueList)
        {

            // Only the first character of pinChar is used, so "12" appends '1'. An empty string
            // throws IndexOutOfRangeException.
            char receivedChar = valueList["pinChar"].ToString()[0];


            // The buffer is not handed to the utility here; LoadPin does that at the next
            // certificate operation.
            pin += receivedChar.ToString();

            if (digSigUtil != null)
            {
                lastError = digSigUtil.LastError;
                lastLowLevelError = digSigUtil.LastLowLevelError;
                lastErrorMessage = digSigUtil.LastErrorMessage;
            }

            var object2Return = new
            {
                command = ADD_PIN_CHAR_COMMAND,
                error = lastError != DigitalSignatureError.NO_ERROR_DS,
                message = lastErrorMessage,
                errType = (int)lastError,
                errLowLevel = lastLowLevelError,
                pinModuleName = pinModuleName,
                missingPin = missingPin,
                invalidPin = invalidPin,
                pinLength = pin.Length,
                invalidPinRetries = (digSigUtil == null ? 0 : digSigUtil.InvalidPinRetries(pinModuleName)),
                portClientName = valueList["portClientName"]
            };


            var serializer = new JavaScriptSerializer();

            var returnMessage = new ValueSet();
            returnMessage.Add("message", serializer.Serialize(object2Return));

            return returnMessage;

        }

        /// <summary>
        /// Replaces the whole buffer, discarding any characters added one by one. No initialization
        /// check applies here.
        /// </summary>
        private ValueSet SetPin(IDictionary<string, object> valueList)
        {
            pin = valueList["pin"].ToString();

            return CreateNativeMessage(SET_PIN_COMMAND, false, "ok", valueList["portClientName"].ToString());
        }

        /// <summary>
        /// Returns the certificate identified by certId as Base64 from GetCertificateBase64, after
        /// forwarding any buffered PIN.
        /// </summary>
        private ValueSet GetCertificate(IDictionary<string, object> valueList)
        {
            if (!initialized)
            {
                return CreateNativeMessage(GET_CERTIFICATE_COMMAND, true, "Not initialized", valueList["portClientName"].ToString());
            }

            DigitalSignatureUtilCapi digSigUtilCapi;
            digSigUtilCapi = GetDigitalSignatureUtil();
            // Order matters: the PIN is loaded before the call that may need it. The PIN state is
            // refreshed after the call, so the reply names the module that still needs a PIN.
            LoadPin(digSigUtilCapi);

            var certId = valueList["certId"].ToString();

            string result = digSigUtilCapi.GetCertificateBase64(certId);

            SetPinModuleName(digSigUtilCapi);

            if (digSigUtilCapi != null)
            {
                lastError = digSigUtilCapi.LastError;
                lastLowLevelError = digSigUtilCapi.LastLowLevelError;
                lastErrorMessage = digSigUtilCapi.LastErrorMessage;
            }

            var object2Return = new
            {
                command = GET_CERTIFICATE_COMMAND,
                error = lastError != DigitalSignatureError.NO_ERROR_DS,
                message = lastErrorMessage,
                errType = (int)lastError,
                errLowLevel = lastLowLevelError,
                pinModuleName = pinModuleName,
                missingPin = missingPin,
                invalidPin = invalidPin,
                pinLength = pin.Length,
                invalidPinRetries = (digSigUtilCapi == null ? 0 : digSigUtilCapi.InvalidPinRetries(pinModuleName)),
                certificate = result,
                portClientName = valueList["portClientName"]
            };

            var serializer = new JavaScriptSerializer();

            var returnMessage = new ValueSet();
            returnMessage.Add("message", serializer.Serialize(object2Return));

            return returnMessage;
        }

        /// <summary>
        /// Lists certificates through the utility, filtered by caSubjectNames from Initialize. The
        /// certificates field carries the string the utility returns.
        /// </summary>
        private ValueSet ListCertificates(IDictionary<string, object> command)
        {
            if (!initialized)
            {
                return CreateNativeMessage(LIST_CERTIFICATES_COMMAND, true, "Not initialized", command["portClientName"].ToString());
            }

            DigitalSignatureUtilCapi digSigUtilCapi;
            digSigUtilCapi = GetDigitalSignatureUtil();

            LoadPin(digSigUtilCapi);

            string result = digSigUtilCapi.ListCertificates(caSubjectNames);

            SetPinModuleName(digSigUtilCapi);

            if (digSigUtilCapi != null)
            {
                lastError = digSigUtilCapi.LastError;
                lastLowLevelError = digSigUtilCapi.LastLowLevelError;
                lastErrorMessage = digSigUtilCapi.LastErrorMessage;
            }

            var object2Return = new
            {
                command = LIST_CERTIFICATES_COMMAND,
                error = lastError != DigitalSignatureError.NO_ERROR_DS,
                message = lastErrorMessage,
                errType = (int)lastError,
                errLowLevel = lastLowLevelError,
                pinModuleName = pinModuleName,
                missingPin = missingPin,
                invalidPin = invalidPin,
                pinLength = pin.Length,
                invalidPinRetries = (digSigUtilCapi == null ? 0 : 
                        digSigUtilCapi.InvalidPinRetries(pinModuleName)),
                certificates = result,
                portClientName = command["portClientName"]
            };

            var serializer = new JavaScriptSerializer();

            var returnMessage = new ValueSet();
            returnMessage.Add("message", serializer.Serialize(object2Return));

            return returnMessage;
        }

        /// <summary>
        /// Signs digest with certificate certId through SignPkcs1Base64. Both values are passed as
        /// the strings received.
        /// </summary>
        private ValueSet SignPkcs1(IDictionary<string, object> valueList)
        {
            if (!initialized)
            {
                return CreateNativeMessage(SIGN_PKCS1_COMMAND, true, "Not initialized", valueList["portClientName"].ToString());
            }

            var certId = valueList["certId"].ToString();
            var digest = valueList["digest"].ToString();

            DigitalSignatureUtilCapi digSigUtilCapi;
            digSigUtilCapi = GetDigitalSignatureUtil();

            LoadPin(digSigUtilCapi);

            string result = digSigUtilCapi.SignPkcs1Base64(certId, digest);

            // If the utility reports a missing or invalid PIN, the reply carries that flag and
            // pinModuleName. A resent request then forwards the collected PIN through LoadPin.
            SetPinModuleName(digSigUtilCapi);

            if (digSigUtilCapi != null)
            {
                lastError = digSigUtilCapi.LastError;
                lastLowLevelError = digSigUtilCapi.LastLowLevelError;
                lastErrorMessage = digSigUtilCapi.LastErrorMessage;
            }

            var object2Return = new
            {
                command = SIGN_PKCS1_COMMAND,
                error = lastError != DigitalSignatureError.NO_ERROR_DS,
                message = lastErrorMessage,
                errType = (int)lastError,
                errLowLevel = lastLowLevelError,
                pinModuleName = pinModuleName,
                missingPin = missingPin,
                invalidPin = invalidPin,
                pinLength = pin.Length,
                invalidPinRetries = (digSigUtilCapi == null ? 0 : digSigUtilCapi.InvalidPinRetries(pinModuleName)),
                signature = result,
                portClientName = valueList["portClientName"]
            };

            var serializer = new JavaScriptSerializer();

            var returnMessage = new ValueSet();
            returnMessage.Add("message", serializer.Serialize(object2Return));

            return returnMessage;
        }

        /// <summary>
        /// Stores the configuration and sets initialized. Calling it again replaces the values,
        /// while the PIN buffer and pinModuleName are left as they are.
        /// </summary>
        private ValueSet Initialize(IDictionary<string, object> command)
        {
            signature = command["signature"].ToString();
            domains = command["domains"].ToString();
            currentDomain = command["currentDomain"].ToString();
            caSubjectNames = command["caSubjectNames"].ToString();

            // Dropping the cached utility makes GetDigitalSignatureUtil build a new one with the
            // values just stored.
            if (digSigUtil != null)
            {
                digSigUtil = null;
            }

            initialized = true;

            return CreateNativeMessage(INITIALIZE_COMMAND, false, "InitializeComponent OK", command["portClientName"].ToString());
        }

        /// <summary>
        /// Creates the utility on first use after Initialize and then reuses it, so state it keeps,
        /// such as LastError, carries across requests.
        /// </summary>
        private DigitalSignatureUtilCapi GetDigitalSignatureUtil()
        {
            if (digSigUtil == null)
            {
                digSigUtil = new DigitalSignatureUtilCapi(signature, domains, currentDomain);
            }

            return digSigUtil;
        }

        /// <summary>
        /// Forwards the buffered PIN only once a module has asked for one and at least one
        /// character is buffered. It then clears the buffer so later calls do not resend it. With
        /// no module named, the characters stay buffered.
        /// </summary>
        void LoadPin(DigitalSignatureUtil digSigUtil)
        {
            if (pinModuleName.Length > 0 && pin.Length > 0)
            {
                digSigUtil.SetPin(pinModuleName, pin);
                pin = String.Empty;
            }
        }


        /// <summary>
        /// An invalid PIN takes precedence over a missing one, and in either case the first module
        /// listed is recorded. When neither is reported, the module name is cleared, so LoadPin
        /// stops forwarding until another report.
        /// </summary>
        void SetPinModuleName(DigitalSignatureUtil digSigUtil)
        {

            if (digSigUtil.InvalidPin())
            {
                pinModuleName = digSigUtil.InvalidPines()[0];
                invalidPin = true;
                missingPin = false;
            }
            else
            {
                if (digSigUtil.MissingPin())
                {
                    pinModuleName = digSigUtil.MissingPines()[0];
                    missingPin = true;
                    invalidPin = false;
                }
                else
                {
                    invalidPin = false;
                    missingPin = false;
                    pinModuleName = String.Empty;
                }
            }
        }

    }
}
