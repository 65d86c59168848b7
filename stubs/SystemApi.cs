// Stand-in for the system configuration client (NationalInstruments.SystemApi), which no package serves;
// the target's configuration service behind it is not rebuilt. Requests go through the request factory
// that the plug-in hands in, and the replies are read as the service's XML.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows;
using System.Xml.Linq;

namespace NationalInstruments.SystemApi
{
    public interface IAuthenticator
    {
    }

    public interface IAuthenticator2
    {
    }

    public interface IRequest
    {
        IAsyncResult BeginGetRequestStream(AsyncCallback callback, object state);

        Stream EndGetRequestStream(IAsyncResult asyncResult);

        string TransformPostData(string postData);

        IAsyncResult BeginGetResponse(AsyncCallback callback, object state);

        string EndGetResponse(IAsyncResult asyncResult);

        void Abort();
    }

    public interface IRequestFactory
    {
        IRequest CreateOpenRequest(string host);

        IRequest CreateAuthenticatedRequest(string host);

        IRequest CreateEncryptedRequest(string host);
    }

    public class mxSysExpertInfo
    {
        public mxSysExpertInfo(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    public enum mxSysErrorCode
    {
        Success = 0,
        ConnectionFailed = unchecked((int)0x80004005)
    }

    public class mxSysFramework
    {
        public IAuthenticator Authenticator { get; set; }

        public string TargetMacAddress { get; set; }

        public bool UseProxy { get; set; }

        public IRequestFactory RequestFactory { get; set; }

        public int ServerPort { get; set; }

        public bool IsWebServerKnown { get; set; }

        public bool IsWebServerRunning { get; set; }

        public bool IsTargetConnected { get; set; }

        /// <summary>
        /// Lists the experts of the resource ("//host/nisyscfg"); the callback runs later.
        /// </summary>
        public void EnumSystemExperts(string resource, Action<IEnumerable<mxSysExpertInfo>, mxSysErrorCode, object> callback, object userData)
        {
            if (RequestFactory == null)
            {
                Deployment.Current.Dispatcher.BeginInvoke(() => callback(new mxSysExpertInfo[0],
                    IsTargetConnected ? mxSysErrorCode.Success : mxSysErrorCode.ConnectionFailed, userData));
                return;
            }

            IRequest request = RequestFactory.CreateAuthenticatedRequest(new Uri("http:" + resource).Host);
            request.BeginGetRequestStream(streamResult =>
            {
                using (Stream stream = request.EndGetRequestStream(streamResult))
                {
                    byte[] postData = Encoding.UTF8.GetBytes(request.TransformPostData(
                        "Function=EnumSystemExperts&Resource=" + Uri.EscapeDataString(resource)));
                    stream.Write(postData, 0, postData.Length);
                }

                request.BeginGetResponse(responseResult =>
                {
                    List<mxSysExpertInfo> experts = new List<mxSysExpertInfo>();
                    mxSysErrorCode result;
                    try
                    {
                        XElement reply = XDocument.Parse(request.EndGetResponse(responseResult)).Root;
                        foreach (XElement expert in reply.Elements("Expert"))
                        {
                            experts.Add(new mxSysExpertInfo((string)expert.Attribute("Name")));
                        }

                        XAttribute code = reply.Attribute("Code");
                        result = (code == null) ? mxSysErrorCode.Success : (mxSysErrorCode)Enum.Parse(typeof(mxSysErrorCode), code.Value);
                    }
                    catch (Exception)
                    {
                        experts.Clear();
                        result = mxSysErrorCode.ConnectionFailed;
                    }

                    callback(experts, result, userData);
                }, null);
            }, null);
        }
    }
}
