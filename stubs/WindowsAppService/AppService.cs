/*
 * Stand-in for the Windows Runtime app service "NativeMessagingHostInProcessService" and the package
 * that offers it. The real host passes each request of a web page through an AppServiceConnection;
 * here the connection does that over standard input and output: each line read is one request,
 * raised as RequestReceived with the line as its "message" value, each response's "message" value is
 * written as one line, and the end of standard input closes the service.
 */
using System;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Foundation.Collections;

namespace Windows.ApplicationModel
{
    public sealed class PackageId
    {
        public string FamilyName
        {
            get { return Assembly.GetEntryAssembly().GetName().Name; }
        }
    }

    public sealed class Package
    {
        public static Package Current { get; } = new Package();

        public PackageId Id { get; } = new PackageId();
    }
}

namespace Windows.ApplicationModel.AppService
{
    public enum AppServiceConnectionStatus
    {
        Success,
        AppNotInstalled,
        AppUnavailable,
        AppServiceUnavailable,
        Unknown
    }

    public enum AppServiceResponseStatus
    {
        Success
    }

    public sealed class AppServiceClosedEventArgs
    {
    }

    public sealed class AppServiceRequest
    {
        internal AppServiceRequest(ValueSet message)
        {
            Message = message;
        }

        public ValueSet Message { get; }

        public IAsyncOperation<AppServiceResponseStatus> SendResponseAsync(ValueSet message)
        {
            Console.Out.WriteLine(message["message"]);
            Console.Out.Flush();
            return new TaskOperation<AppServiceResponseStatus>(Task.FromResult(AppServiceResponseStatus.Success));
        }
    }

    public sealed class AppServiceRequestReceivedEventArgs
    {
        internal AppServiceRequestReceivedEventArgs(AppServiceRequest request)
        {
            Request = request;
        }

        public AppServiceRequest Request { get; }
    }

    public sealed class AppServiceConnection
    {
        public string AppServiceName { get; set; }

        public string PackageFamilyName { get; set; }

        public event TypedEventHandler<AppServiceConnection, AppServiceRequestReceivedEventArgs> RequestReceived;

        public event TypedEventHandler<AppServiceConnection, AppServiceClosedEventArgs> ServiceClosed;

        public IAsyncOperation<AppServiceConnectionStatus> OpenAsync()
        {
            Thread reader = new Thread(ReadRequests);
            reader.IsBackground = true;
            reader.Start();
            return new TaskOperation<AppServiceConnectionStatus>(Task.FromResult(AppServiceConnectionStatus.Success));
        }

        private void ReadRequests()
        {
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                ValueSet message = new ValueSet();
                message.Add("message", line);
                RequestReceived?.Invoke(this, new AppServiceRequestReceivedEventArgs(new AppServiceRequest(message)));
            }
            ServiceClosed?.Invoke(this, new AppServiceClosedEventArgs());
        }
    }
}
