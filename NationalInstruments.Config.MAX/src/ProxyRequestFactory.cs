/*
 * Sends SystemApi requests to a script function named RunProxy on the hosting page instead of over
 * the network, and exposes them through the IAsyncResult begin/end pattern. The factory hands out
 * ProxyWebRequest objects. A caller gets a memory stream from BeginGetRequestStream and
 * EndGetRequestStream, writes the post body into it, then calls BeginGetResponse.
 * ResponseAsyncResult passes the body and a token to RunProxy and polls again on each
 * NewViewDataAvailable event while the page answers with a nonzero token. An XML reply or an error
 * completes the operation, queues its callback on the UI dispatcher, and EndGetResponse returns
 * the XML or rethrows the error.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Browser;
using NationalInstruments.SystemApi;

namespace NationalInstruments.Config.MAX
{
    /// <summary>
    /// Provides a proxy-aware IRequestFactory that can be used when the application is hosted outside
    /// an iframe in the webserver.
    /// </summary>
    public class ProxyRequestFactory : IRequestFactory
    {
        public ProxyRequestFactory(mxSysFramework framework)
        {           
            _framework = framework;
        }

        public mxSysFramework Framework
        {
            get { return _framework; }
        }

        public IRequest CreateOpenRequest(string host)
        {
            return new ProxyWebRequest(false);
        }

        public IRequest CreateAuthenticatedRequest(string host)
        {
            return new ProxyWebRequest(false);
        }

        public IRequest CreateEncryptedRequest(string host)
        {
            // Only encrypted requests set the flag, which TransformPostData turns into
            // RequireEncryption=1; open and authenticated requests send RequireEncryption=0.
            return new ProxyWebRequest(true);
        }

        private enum RequestOperation
        {
            GetRequestStream = 0,
            GetResponse = 1
        }

        private class ProxyWebRequest : IRequest
        {
            public ProxyWebRequest(bool encryptPostData)
            {
                _encryptPostData = encryptPostData;
            }

            public virtual IAsyncResult BeginGetRequestStream(AsyncCallback callback, object state)
            {
                RequestStreamAsyncResult result = new RequestStreamAsyncResult(callback, state);

                // The actual "stream" is only a memory stream, so there's no need to
                // asynchronously acquire the stream. However, the callbacks must still
                // be asynchronous operations, so do the callback now.
                result.CompleteOperation();

                return result;
            }

            public virtual string TransformPostData(string postData)
            {
                // For example, an encrypted request with the body a=b becomes
                // RequireEncryption=1&a=b.
                return string.Format("{0}={1}&{2}", RequireEncryptionName, _encryptPostData ? 1 : 0, postData);
            }

            public virtual Stream EndGetRequestStream(IAsyncResult asyncResult)
            {
                RequestStreamAsyncResult requestResult = asyncResult as RequestStreamAsyncResult;
                if (requestResult == null)
                {
                    throw new ArgumentException("Incorrect async result", "asyncResult");
                }

                // Each call replaces the buffer, so RunProxy sends only what was written to the
                // most recently returned stream; this must run before BeginGetResponse, because
                // RunProxy reads this field.
                _utf8PostData = new MemoryStream();
                return _utf8PostData;
            }

            public virtual IAsyncResult BeginGetResponse(AsyncCallback callback, object state)
            {
                ResponseAsyncResult result = new ResponseAsyncResult(this, callback, state);

                // Get the response asynchronously. The callback in this operation will handle
                // the rest of the work.
                result.CheckProxy();

                // The first poll has already run on the calling thread by this point, but the
                // completion callback is still only queued on the dispatcher.
                return result;
            }

            public virtual string EndGetResponse(IAsyncResult asyncResult)
            {
                ResponseAsyncResult responseResult = asyncResult as ResponseAsyncResult;
                if (responseResult == null)
                {
                    throw new ArgumentException("Incorrect async result", "asyncResult");
                }

                // Calling this before completion throws rather than returning an unset response; a
                // recorded failure is then rethrown unchanged.
                if (!responseResult.IsCompleted)
                {
                    throw new InvalidOperationException("Response not yet complete");
                }

                responseResult.ThrowExceptionIfEncountered();

                return _response;
            }

            public virtual void Abort()
            {
            }

            /// <summary>
            /// Makes one round trip to the page with the buffered body, decoded as UTF-8, and the
            /// current token, which is 0 on the first call. An XML reply is stored as the response
            /// and yields token 0. Any other non-empty reply must parse as an integer, which
            /// becomes the token for the next poll; a non-numeric reply throws FormatException.
            /// </summary>
            public int RunProxy(int requestToken)
            {
                byte[] utf8PostBuffer = _utf8PostData.ToArray();
                string utf8PostString = Encoding.UTF8.GetString(utf8PostBuffer, 0, utf8PostBuffer.Length);

                ScriptObject externalApp = ExternalHostApp.Current.External;
                // The result is cast with as, so a reply that is not a string arrives as null and
                // takes the empty-reply path.
                string retVal = externalApp.Invoke("RunProxy", utf8PostString, requestToken) as string;
                if (string.IsNullOrEmpty(retVal))
                {
                    throw new InvalidOperationException();
                }

                if (retVal.StartsWith("<?xml"))
                {
                    _response = retVal;
                    return 0;
                }

                return int.Parse(retVal);
            }

            private bool _encryptPostData;
            private MemoryStream _utf8PostData;
            private string _response;
        }

        private class AsyncResult : IAsyncResult
        {
            public AsyncResult(AsyncCallback callback, object state)
            {
                _callback = callback;
                _state = state;
                _completeEvent = new ManualResetEvent(false);
            }

            public object AsyncState
            {
                get { return _state; }
            }

            public System.Threading.WaitHandle AsyncWaitHandle
            {
                get { return _completeEvent; }
            }

            /// <summary>
            /// This is always false because completion always queues the callback rather than
            /// invoking it directly.
            /// </summary>
            public bool CompletedSynchronously
            {
                get { return false; }
            }

            public bool IsCompleted
            {
                get { return _complete; }
            }

            public void ThrowExceptionIfEncountered()
            {
                if (_exception != null)
                {
                    throw _exception;
                }
            }

            public void CompleteOperation(Exception e)
            {
                // The exception is stored before completion, so a caller woken by the handle or
                // the callback sees it in ThrowExceptionIfEncountered.
                _exception = e;
                CompleteOperation();
            }

            public void CompleteOperation()
            {
                // The flag and the wait handle are set before the callback is queued, so the
                // callback, which runs later on the UI thread, finds the operation complete.
                _complete = true;
                _completeEvent.Set();
                InvokeCallback();
            }

            /// <summary>
            /// All the requests must invoke callbacks asynchronously, even if there has
            /// been no actual asynchronous operation. The callbacks must be dispatched back
            /// onto the UI thread to work correctly with Silverlight.
            /// </summary>
            private void InvokeCallback()
            {
                Deployment.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (_callback != null)
                    {
                        _callback(this);
                    }
                }));
            }

            private AsyncCallback _callback;
            private object _state;
            private bool _complete;
            private Exception _exception;
            private ManualResetEvent _completeEvent;
        }

        /// <summary>
        /// AsyncResult that returns the MemoryStream to write a request against.
        /// </summary>
        private class RequestStreamAsyncResult : AsyncResult
        {
            public RequestStreamAsyncResult(AsyncCallback callback, object state)
                : base(callback, state)
            {
            }
        }

        /// <summary>
        /// AsyncResult that will invoke the proxy operation.
        /// </summary>
        private class ResponseAsyncResult : AsyncResult
        {
            public ResponseAsyncResult(ProxyWebRequest request, AsyncCallback callback, object state)
                : base(callback, state)
            {
                _request = request;
            }

            /// <summary>
            /// Polls the page once with the stored token. A returned token of 0 finishes the
            /// operation; a nonzero token keeps this object subscribed to NewViewDataAvailable, so
            /// that the next poll runs when the host reports new data. For example, the replies 7,
            /// 7 and then XML give three polls, and the last two send token 7. Any exception ends
            /// the wait and completes the operation with that error.
            /// </summary>
            public void CheckProxy()
            {
                try
                {
                    _requestToken = _request.RunProxy(_requestToken);

                    // If the retVal is 0, then the operation is complete
                    if (_requestToken == 0)
                    {
                        StopWaitingIfNeeded();
                        CompleteOperation();
                    }
                    else
                    {
                        StartWaitingIfNeeded();
                    }
                }
                catch (Exception ex)
                {
                    StopWaitingIfNeeded();
                    CompleteOperation(ex);
                }
            }

            private void ExternalHostApp_NewViewDataAvailable(object sender, EventArgs e)
            {
                CheckProxy();
            }

            private void StartWaitingIfNeeded()
            {
                // The flag stops repeated nonzero replies from adding the handler more than once,
                // which would poll several times per event.
                if (!_isWaiting)
                {
                    ExternalHostApp.Current.NewViewDataAvailable += ExternalHostApp_NewViewDataAvailable;
                    _isWaiting = true;
                }
            }

            private void StopWaitingIfNeeded()
            {
                // Unsubscribing on completion stops later events from polling a finished request.
                if (_isWaiting)
                {
                    ExternalHostApp.Current.NewViewDataAvailable -= ExternalHostApp_NewViewDataAvailable;
                    _isWaiting = false;
                }
            }

            private ProxyWebRequest _request;
            /// <summary>
            /// This starts at 0 for the first poll and afterwards holds the last token the page
            /// returned.
            /// </summary>
            private int _requestToken;
            private bool _isWaiting;
        }

        private const string RedirectTargetName = "RedirectTarget";
        private const string TargetMacAddressName = "TargetMacAddress";
        private const string IsTargetConnectedName = "IsTargetConnected";
        private const string IsWebServerRunningName = "IsWebServerRunning";
        private const string IsLockedName = "IsLocked";
        private const string LockPassword = "LockPassword";
        private const string NIAuthPassword = "NIAuthPassword";
        private const string NIAuthUsername = "NIAuthUsername";
        private const string RequireEncryptionName = "RequireEncryption";

        private mxSysFramework _framework;
    }
}
