/*
 * Wraps the server's SOAP operations for this program. GetEnvironment and GetAuthorization each
 * send one string argument through SoapHttpClientProtocol.Invoke and cast the first returned value
 * to string. GetEnvironmentAsync starts the same call in the background and reports it through the
 * GetEnvironmentCompleted event; the event args raise any stored error only when Result is read.
 * Set Url before any call, since its setter is the only place an address is checked.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;

namespace Alnotor.PocketSetup
{
    /// <summary>
    /// Client proxy of the server's SOAP web service http://&lt;host&gt;:&lt;port&gt;/MobileSMARTS/DataStorage.asmx,
    /// reduced to the operations this program uses: the XML text of the database's
    /// Alnotor.Warehouse.Environment.xml (GetEnvironment) and Alnotor.Warehouse.Authorization.xml (GetAuthorization).
    /// </summary>
    [WebServiceBinding(Name = "DataStorageSoap", Namespace = DataStorage.SoapNamespace)]
    [DesignerCategory("code")]
    public class DataStorage : SoapHttpClientProtocol
    {
        /// <summary>
        /// Used as the prefix of each SOAP action and as the request and response namespace, so the
        /// server must declare the same namespace or the calls will not match.
        /// </summary>
        internal const string SoapNamespace = "http://tempuri.org/";

        /// <summary>
        /// Built on the first async call and reused for later ones.
        /// </summary>
        private SendOrPostCallback getEnvironmentOperationCompleted;

        public DataStorage()
        {
        }

        public event GetEnvironmentCompletedEventHandler GetEnvironmentCompleted;

        /// <summary>
        /// Address of the service. Unlike a generated proxy, the setter accepts only an absolute http(s) URL
        /// and throws <see cref="ArgumentException"/> otherwise (callers rely on it to tell a folder path from an address).
        /// </summary>
        public new string Url
        {
            get { return base.Url; }
            set
            {
                Uri uri;
                // A path such as C:\data parses as an absolute file: URI, so only the scheme test
                // rejects it.
                if (string.IsNullOrEmpty(value)
                    || !Uri.TryCreate(value, UriKind.Absolute, out uri)
                    || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
                {
                    throw new ArgumentException("Not an absolute http(s) URL: " + value, "value");
                }
                base.Url = value;
            }
        }

        [SoapDocumentMethod(SoapNamespace + "GetEnvironment",
            RequestNamespace = SoapNamespace, ResponseNamespace = SoapNamespace,
            Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public string GetEnvironment(string arg)
        {
            // Blocks until the response arrives; a SOAP fault from the server surfaces here as an
            // exception rather than a null result.
            object[] results = Invoke("GetEnvironment", new object[] { arg });
            return (string)results[0];
        }

        public void GetEnvironmentAsync(string arg, object userState)
        {
            if (getEnvironmentOperationCompleted == null)
            {
                getEnvironmentOperationCompleted = new SendOrPostCallback(OnGetEnvironmentOperationCompleted);
            }
            InvokeAsync("GetEnvironment", new object[] { arg }, getEnvironmentOperationCompleted, userState);
        }

        private void OnGetEnvironmentOperationCompleted(object arg)
        {
            // Copied to a local so an unsubscribe between the null check and the call cannot leave
            // it null.
            GetEnvironmentCompletedEventHandler handler = GetEnvironmentCompleted;
            if (handler != null)
            {
                // With no subscriber the result and any error are silently dropped.
                InvokeCompletedEventArgs invokeArgs = (InvokeCompletedEventArgs)arg;
                handler(this, new GetEnvironmentCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }

        [SoapDocumentMethod(SoapNamespace + "GetAuthorization",
            RequestNamespace = SoapNamespace, ResponseNamespace = SoapNamespace,
            Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public string GetAuthorization(string arg)
        {
            object[] results = Invoke("GetAuthorization", new object[] { arg });
            return (string)results[0];
        }
    }

    public delegate void GetEnvironmentCompletedEventHandler(object sender, GetEnvironmentCompletedEventArgs e);

    [DesignerCategory("code")]
    public class GetEnvironmentCompletedEventArgs : AsyncCompletedEventArgs
    {
        private readonly object[] results;

        internal GetEnvironmentCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState)
            : base(exception, cancelled, userState)
        {
            this.results = results;
        }

        /// <summary>The XML text of Alnotor.Warehouse.Environment.xml; throws if the call failed or was cancelled.</summary>
        public string Result
        {
            get
            {
                // Throws InvalidOperationException if cancelled, or a TargetInvocationException
                // wrapping the call's error, before the results array is touched.
                RaiseExceptionIfNecessary();
                return (string)results[0];
            }
        }
    }
}
