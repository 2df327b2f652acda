/*
 * Manages an access token for a WeChat app service and sends messages with it, reading settings
 * through the inherited data provider. RefreshAccessToken loads the service row, fills the public
 * fields and the shared token object, and builds the token URL from a registered template. When
 * the token is not available, it renews the token and saves it. SendMessage relies on that state:
 * it checks the token again, puts it into the invoke URL, posts the message as JSON and turns the
 * reply into an error string. Update_AccessToken writes the token back under the app ID so later
 * loads can reuse it.
 */
using System;
using System.Collections;
using Newtonsoft.Json;
using PrilaNor.BISuit.DataAccess;
using PrilaNor.BISuit.Framework;

using PrilaNor.BISuit.BizLogic.ServiceManagement;
using PrilaNor.BISuit.BizLogic.BizData;
using PrilaNor.BISuit.BizLogic.WeiXinData;
using PrilaNor.BISuit.BizLogic.RestHelper;

using PrilaNor.BISuit.BizLogic.MarkHelper;

namespace PrilaNor.BISuit.Utilities.WeChat
{
    public class clsWXServiceSupportBasic : clsServiceBasicDataOpr
    {
        /// <summary>
        /// Shared token state that RefreshAccessToken fills and SendMessage reuses; each of them
        /// renews and saves it when it is not available.
        /// </summary>
        public clsWXAccessToken objAccessToken = new clsWXAccessToken();
        /// <summary>
        /// Placeholders replaced inside stored URL templates: the ID and secret go into the token
        /// URL, and the access token goes into the invoke URL.
        /// </summary>
        public const string CONST_CorpID = "{ID}";
        public const string CONST_CorpSecret = "{SECRET}";
        public const string CONST_AccessToken = "{ACCESS_TOKEN}";
        public const string CONST_Type = "{TYPE}";
        public const string CONST_ToObjSplitChar = "|";


        public string mWXAppID = string.Empty;
        public string mWXAppAgentID = string.Empty;
        public string mWXAppSecret = string.Empty;
        public string mWXAppServiceID = string.Empty;
        /// <summary>
        /// Message endpoint template; it keeps the access token placeholder until SendMessage
        /// substitutes the token.
        /// </summary>
        public string mWXAppServiceInvokeURL = string.Empty;
        public void RefreshAccessToken(string wxAppServiceID)
        {
            // A blank ID is rejected before any query runs.
            if (string.IsNullOrWhiteSpace(wxAppServiceID))
                throw new clsException("RenewAccessToken", "", "Invalid WeChat App Service ID");

            dtBaseOpr objOpr = new dtBaseOpr(new dtWXVIServiceList(new typLoginUserInfo()), _CurDataProvider);
            clsQuery objQuery = objOpr.mCurDataInfo.GetQuerySet();
            objQuery.mWhereSet.AddItem("DataTableID", wxAppServiceID);
            
            ArrayList objArr = objOpr.SearchIntoArrayList(objQuery);

            if(objArr != null && objArr.Count > 0)
            {
                // Only the first matching row is used, even if the query returns more than one.
                Hashtable objTable = objArr[0] as Hashtable;
                mWXAppID = clsArrayOpr.GetHashTableString(objTable, "DatabaseID");
                mWXAppAgentID = clsArrayOpr.GetHashTableString(objTable, "WX_AgentID");
                mWXAppSecret = clsArrayOpr.GetHashTableString(objTable, "WX_Secret");
                mWXAppServiceInvokeURL = clsArrayOpr.GetHashTableString(objTable, "WX_ServiceURL");
                mWXAppServiceID = wxAppServiceID;

                objAccessToken.mCorpId = clsArrayOpr.GetHashTableString(objTable, "WX_CorpID");
                // The corp secret comes from the same WX_Secret column as mWXAppSecret.
                objAccessToken.mCorpSecret = clsArrayOpr.GetHashTableString(objTable, "WX_Secret");
                objAccessToken.mACCESS_TOKEN = clsArrayOpr.GetHashTableString(objTable, "WX_ServiceToken");
                objAccessToken.mLastRenewTime = clsArrayOpr.GetHashTableDateTime(objTable, "WX_LastInvokeDateTime");
                objAccessToken.mExpire_In = clsArrayOpr.GetHashTableInt(objTable, "WX_Expires_In");

                // This must run after mWXAppID is set, because the URL lookup is keyed by it; it
                // throws if no template is registered.
                string strTokenURL = Get_WeChatAppServiceURL(mWXAppID, enuWeChatServiceCategory.AccessToken);
                strTokenURL = strTokenURL.Replace(CONST_CorpID, objAccessToken.mCorpId).Replace(CONST_CorpSecret, objAccessToken.mCorpSecret);
                objAccessToken.mAccessTokenServiceURL = strTokenURL;

                // A renewed token is saved at once so the stored row matches the token in memory.
                if (!objAccessToken.IsAvailable())
                {
                    objAccessToken.ReNewToken();
                    Update_AccessToken(objAccessToken, mWXAppID);
                }
            }
            else
            {
                throw new clsException("RenewAccessToken", wxAppServiceID, "Can't found the WeChat Service App Infor.");
            }
        }
        public string SendMessage(clsMessage msg)
        {
            // SendMessage assumes RefreshAccessToken ran first; before that, mWXAppID and the
            // invoke URL are still empty.
            if (!objAccessToken.IsAvailable())
            {
                objAccessToken.ReNewToken();
                Update_AccessToken(objAccessToken, mWXAppID);
            }

            string strResult = new clsRestHelper(mWXAppServiceInvokeURL.Replace(CONST_AccessToken, objAccessToken.mACCESS_TOKEN), enuHttpVerb.POST, enuHttpContentType.JSON)
            {
                PostData = JsonConvert.SerializeObject(msg),
                ContentType = enuHttpContentType.JSON
            }.MakeRequest();

            clsResultMessage objResult = JsonConvert.DeserializeObject<clsResultMessage>(strResult);

            // An errcode of zero means success and is reported as an empty string; any other code
            // returns the result's text.
            if (objResult.errcode != 0)
                return objResult.ToString();
            else
                return string.Empty;
        }
        public string Get_WeChatAppServiceURL(string serviceAppID, enuWeChatServiceCategory svcAction)
        {
            dtBaseOpr objOpr = new dtBaseOpr(new dtCOMMDataTableVw(new typLoginUserInfo()), _CurDataProvider);
            clsQuery objQuery = objOpr.mCurDataInfo.GetQuerySet();
            objQuery.mSelectSet.AddSelItem("WX_ServiceURL");
            objQuery.mWhereSet.AddItem("DatabaseID", serviceAppID);
            // The enum name selects the row, so enuWeChatServiceCategory.AccessToken matches
            // DataTableName "AccessToken".
            objQuery.mWhereSet.AddItem("DataTableName", svcAction.ToString());
            objQuery.mWhereSet.AddItem("IsEnabled", 1);
            objQuery.mWhereSet.AddItem("DataSourceCategory", enuDataSourceCategory.API.ToString());

            // A scalar that is not a string, or is blank, counts as unregistered and causes a
            // throw.
            string strRetValue = _CurDataProvider.ExecuteScalar(objQuery.ToString()) as string;
            if (string.IsNullOrWhiteSpace(strRetValue))
                throw new clsException("GetAccessTokenURL", string.Empty, "Please register GetAccessToken service URL address.");

            return strRetValue;
        }

        private void Update_AccessToken(clsWXAccessToken token, string wxAppID)
        {
            dtBaseOpr objOpr = new dtBaseOpr(new dtCOMMDatabase(new typLoginUserInfo()), _CurDataProvider);
            clsQuery objQuery = objOpr.mCurDataInfo.GetQuerySet();
            objQuery.mUpdateSet.AddItem("WX_ServiceToken", token.mACCESS_TOKEN);
            // A fixed format with the invariant culture keeps the stored timestamp the same
            // whatever the server locale is.
            objQuery.mUpdateSet.AddItem("WX_LastInvokeDateTime", token.mLastRenewTime.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture));
            objQuery.mUpdateSet.AddItem("WX_Expires_In", token.mExpire_In);
            // Rows are matched by DatabaseID, the same column RefreshAccessToken read into
            // mWXAppID.
            objQuery.mWhereSet.AddItem("DatabaseID", wxAppID);

            objOpr.Update(objQuery.ToString(enuQueryOperate.Update));
        }
    }
}
