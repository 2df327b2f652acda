/*
 * Sends one HTTP request with HttpWebRequest and returns the response body as UTF-8 text. POST
 * bodies are plain text, JSON, or a single multipart file part. Callers set the matching
 * properties after the constructor and before MakeRequest.
 */
using System;
using System.IO;
using System.Net;
using System.Text;

namespace PrilaNor.BISuit.BizLogic.RestHelper
{
    public enum enuHttpVerb
    {
        GET,
        POST
    }

    public enum enuHttpContentType
    {
        PureText,
        JSON,
        FormData
    }

    public class clsRestHelper
    {
        public string EndPoint { get; set; }
        public enuHttpVerb Method { get; set; }
        public enuHttpContentType ContentType { get; set; }
        public string PostData { get; set; }
        public byte[] PostDataBytes { get; set; }
        /// <summary>the Content-Disposition items of the uploaded part, e.g. name="media";filename="a.png"</summary>
        public string PostHeader { get; set; }

        /// <summary>
        /// PostDataBytes and PostHeader start null. FormData posts need both set first, since
        /// building the body reads PostDataBytes.Length.
        /// </summary>
        public clsRestHelper(string endPoint, enuHttpVerb method, enuHttpContentType contentType)
        {
            EndPoint = endPoint;
            Method = method;
            ContentType = contentType;
            PostData = string.Empty;
        }

        public string MakeRequest()
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(EndPoint);
            // The verb sent is the enum member's text, GET or POST; a GET writes no body at all.
            request.Method = Method.ToString();
            if (Method == enuHttpVerb.POST)
            {
                byte[] body;
                if (ContentType == enuHttpContentType.FormData)
                {
                    // Each request gets a fresh GUID-based boundary, so file bytes are unlikely to
                    // contain it.
                    string boundary = "----BISuit" + Guid.NewGuid().ToString("N");
                    request.ContentType = "multipart/form-data; boundary=" + boundary;
                    // One part: the boundary line, Content-Disposition with PostHeader after
                    // "form-data; ", an octet-stream type and a blank line. The tail closes with
                    // --boundary--.
                    byte[] head = Encoding.UTF8.GetBytes(string.Format("--{0}\r\nContent-Disposition: form-data; {1}\r\nContent-Type: application/octet-stream\r\n\r\n", boundary, PostHeader));
                    byte[] tail = Encoding.UTF8.GetBytes(string.Format("\r\n--{0}--\r\n", boundary));
                    // The body is head plus file plus tail; for example 100, 2048 and 50 bytes
                    // give 2198.
                    body = new byte[head.Length + PostDataBytes.Length + tail.Length];
                    head.CopyTo(body, 0);
                    PostDataBytes.CopyTo(body, head.Length);
                    tail.CopyTo(body, head.Length + PostDataBytes.Length);
                }
                else
                {
                    request.ContentType = ContentType == enuHttpContentType.JSON ? "application/json; charset=utf-8" : "text/plain; charset=utf-8";
                    body = Encoding.UTF8.GetBytes(PostData ?? string.Empty);
                }
                // ContentLength counts bytes, not characters, and has to be set before the request
                // stream is opened.
                request.ContentLength = body.Length;
                using (Stream requestStream = request.GetRequestStream())
                {
                    requestStream.Write(body, 0, body.Length);
                }
            }
            // GetResponse throws WebException for error status codes, so those bodies never reach
            // the caller. Whatever charset the server names, the text is decoded as UTF-8.
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
