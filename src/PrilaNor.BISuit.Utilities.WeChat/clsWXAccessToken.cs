/*
 * Caches an access token together with its last renewal time and lifetime, and fetches a new one
 * over HTTP GET when the cached one has expired or a renewal is forced. IsAvailable judges
 * freshness from these fields. ReNewToken calls it first, then requests the service URL,
 * deserializes the JSON reply, and stores the new values. Failures throw clsException instead of
 * returning a status.
 */
using PrilaNor.BISuit.BizLogic.RestHelper;
using PrilaNor.BISuit.BizLogic.WeiXinData;
using PrilaNor.BISuit.Framework;
using Newtonsoft.Json;
using System;

namespace PrilaNor.BISuit.Utilities.WeChat
{
    public class clsWXAccessToken
    {
        public string mCorpId { get; set; }
        public string mCorpSecret { get; set; }
        public string mACCESS_TOKEN { get; set; }
        public DateTime mLastRenewTime { get; set; }
        public int mExpire_In { get; set; }
        public string mAccessTokenServiceURL { get; set; }
        public string mErrMsg { get; set; }

        public bool IsAvailable()
        {
            // The token counts as usable only if it is non-blank, has been renewed at least once,
            // and its renewal time plus mExpire_In seconds has not passed. For example, a renewal
            // at 10:00 with 7200 stays valid until 12:00.
            if (string.IsNullOrWhiteSpace(this.mACCESS_TOKEN) ||
                this.mLastRenewTime.Equals(DateTime.MinValue) ||
                this.mLastRenewTime.AddSeconds(this.mExpire_In) < DateTime.Now)
            {
                return false;
            }
            return true;
        }

        public void ReNewToken()
        {
            this.ReNewToken(false);
        }

        public void ReNewToken(bool forceRenew)
        {
            // While the cached token is still valid, the request is skipped unless forceRenew is
            // true.
            if (!this.IsAvailable() || forceRenew)
            {
                if (!string.IsNullOrWhiteSpace(this.mCorpId) && !string.IsNullOrWhiteSpace(this.mCorpSecret)
                    && !string.IsNullOrWhiteSpace(this.mAccessTokenServiceURL))
                {
                    //正确Json结果如下
                    //{
                    //"access_token": "accesstoken000001",
                    //"expires_in": 7200
                    //}
                    clsRestHelper _restHelper = new clsRestHelper(this.mAccessTokenServiceURL, enuHttpVerb.GET, enuHttpContentType.PureText);
                    // The service URL is requested exactly as configured; the corp id and secret
                    // are only checked for being non-blank here.
                    string _resultJson = _restHelper.MakeRequest();
                    clsResultAccessToken _result = JsonConvert.DeserializeObject<clsResultAccessToken>(_resultJson);
                    if (_result.errcode == 0)
                    {
                        this.mACCESS_TOKEN = _result.access_token;
                        this.mErrMsg = string.Empty;
                        // The renewal time is local now, so IsAvailable measures the new lifetime
                        // from this moment.
                        this.mLastRenewTime = DateTime.Now;
                        this.mExpire_In = _result.expires_in;
                    }
                    else //失败则抛出异常
                    {
                        throw new clsException("RenewAccessToken", this.mCorpId, _result.ToString());
                    }
                }
                else
                {
                    // Reached when the corp id, the secret or the service URL is blank.
                    throw new clsException("RenewAccessToken", string.Empty, "Not setup CorpID or Secret infor.");
                }
            }
        }
    }
}
