/*
 * Performs HTTP GET, HEAD and POST requests and TCP connection tests for a Windows Forms program.
 * Each public method starts the blocking work on a delegate with BeginInvoke, then calls
 * Application.DoEvents on the calling thread until it finishes. The UI keeps processing messages,
 * while the caller still receives a synchronous result. Failures are not thrown to the caller:
 * they become an empty string, ExpectationFailed or false.
 */
using System;
using System.Text;
using System.IO;
using System.Net;
using System.Windows.Forms;

namespace DtwsNetDiagnotor
{
    public class NetHelper
    {
        private delegate HttpWebResponse HttpDelegate(string url, int timeout, string method, string user, string pwd);

        private HttpWebResponse CreateHttpResponse(string url, int timeout, string method, string user = "", string pwd = "")
        {
            HttpWebRequest request = null;
            request = WebRequest.Create(url) as HttpWebRequest;
            request.Method = method;
            request.Timeout = timeout;

            // Credentials are attached only when a user name is given; the default empty name
            // sends an anonymous request.
            if (user.Length !=0)
            {
                NetworkCredential tCredential = new NetworkCredential(user, pwd);
                request.Credentials = tCredential;
            }
      
            // GetResponse throws a WebException for error status codes and timeouts, so only
            // successful responses return from here.
            return request.GetResponse() as HttpWebResponse;
        }

        public string HttpGet(string url, int timeout, string user = "",string pwd = "")
        {
            try
            {
                HttpDelegate tTask = new HttpDelegate(CreateHttpResponse);
                IAsyncResult tResult = tTask.BeginInvoke(url, timeout,"GET",user,pwd, null, null);
                while (!tResult.IsCompleted)
                {
                    Application.DoEvents();
                }
                // EndInvoke rethrows any exception raised on the worker thread, and the catch
                // below turns it into an empty string.
                HttpWebResponse response = tTask.EndInvoke(tResult);
                using (Stream stream = response.GetResponseStream())
                {
                    // The body is decoded with the system's default code page, not with the
                    // charset the server declares.
                    StreamReader sr = new StreamReader(stream, Encoding.Default);
                    string ret = sr.ReadToEnd();
                    sr.Close();
                    response.Close();
                    return ret;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                return "";
            }
        }

        //请注意http服务器需要支持head请求方法
        public HttpStatusCode HttpHead(string url, int timeout)
        {
            try
            {
                HttpDelegate tTask = new HttpDelegate(CreateHttpResponse);
                IAsyncResult tResult = tTask.BeginInvoke(url, timeout, "HEAD", "", "", null, null);
                while (!tResult.IsCompleted)
                {
                    Application.DoEvents();
                }
                HttpWebResponse response = tTask.EndInvoke(tResult);
                response.Close();
                return response.StatusCode;
            }
            catch (Exception e)
            {
                // Every failure maps to this code, including error statuses, timeouts and
                // unreachable hosts, so callers cannot tell a real 417 response apart from a
                // failed request.
                return HttpStatusCode.ExpectationFailed;
            }
        }
        
        private delegate HttpWebResponse HttpPostDelegate(string url, int timeout, string szContentType, string szData);
        private HttpWebResponse CreateHttpPostResponse(string url, int timeout, string szContentType, string szData)
        {

            HttpWebRequest request = WebRequest.Create(url) as HttpWebRequest;
            request.Method = "POST";
            request.Timeout = timeout;
            request.ContentType = szContentType;
            // The body is always encoded as UTF-8, whatever the content type says. ContentLength
            // counts bytes, not characters: one CJK character counts as 3.
            byte[] postBytes = Encoding.UTF8.GetBytes(szData);
          
            request.ContentLength = postBytes.Length;
            // The request body is written and its stream closed before GetResponse sends the
            // request.
            using (Stream requestStream = request.GetRequestStream())
            {
                requestStream.Write(postBytes, 0, postBytes.Length);
            }

            return request.GetResponse() as HttpWebResponse;

        }
        public string HttpPost(string url,string szContentType, string szData, int timeout)
        {           
            try
            {
                HttpPostDelegate tTask = new HttpPostDelegate(CreateHttpPostResponse);
                IAsyncResult tResult = tTask.BeginInvoke(url, timeout, szContentType, szData, null, null);
                while (!tResult.IsCompleted)
                {
                    Application.DoEvents();
                }
                HttpWebResponse response = tTask.EndInvoke(tResult);
                using (Stream stream = response.GetResponseStream())
                {
                    StreamReader sr = new StreamReader(stream, Encoding.Default);
                    string ret = sr.ReadToEnd();
                    sr.Close();
                    response.Close();
                    return ret;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                return "";
            }

        }


        private delegate bool TcpConnectDelegate(string szAddress, int nPort);
        private bool DoConnect(string szAddress,int nPort)
        {
            System.Net.Sockets.TcpClient tTcpClient = new System.Net.Sockets.TcpClient();
            bool bConnect = false;
            try
            {
                // No connect timeout is set here, so a blocked port waits as long as the operating
                // system allows.
                tTcpClient.Connect(szAddress, nPort);
                bConnect = tTcpClient.Connected;
            }
            catch (Exception e)
            {
                bConnect = false;
            }
            // The client is closed on both the success and failure paths before the result is
            // returned.
            tTcpClient.Close();
            return bConnect;

        }
        public bool TcpConnect(string szAddress, int nPort)
        {
            TcpConnectDelegate tTask = new TcpConnectDelegate(DoConnect);
            IAsyncResult tResult = tTask.BeginInvoke(szAddress, nPort, null, null);
            while (!tResult.IsCompleted)
            {
                Application.DoEvents();
            }
            // No catch is needed here because DoConnect already turns every connection error into
            // false.
            return tTask.EndInvoke(tResult);
        }
    }
}
