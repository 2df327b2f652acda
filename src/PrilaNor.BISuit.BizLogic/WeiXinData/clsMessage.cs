using System.Collections.Generic;
using System.Data;
using Newtonsoft.Json;
using PrilaNor.BISuit.BizLogic.MarkHelper;

namespace PrilaNor.BISuit.BizLogic.WeiXinData
{
    public enum enuWeChatMessageType { text, image, video, file, textcard, taskcard }

    public enum enuWeChatMessageTargetObjType { UserID, PartyID, TagID }

    public enum enuWeChatMediaFileType { Image, Video, File }

    public enum enuWeChatServiceCategory { AccessToken, AAService }

    /// <summary>
    /// A WeChat work application message, serialized as the message/send JSON
    /// </summary>
    [JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
    public class clsMessage
    {
        public string touser { get; set; }
        public string toparty { get; set; }
        public string totag { get; set; }
        public string msgtype { get; set; }
        public string agentid { get; set; }

        public void InitToObjectIDs(string[] objectIDs, enuWeChatMessageTargetObjType targetType)
        {
            string ids = string.Join("|", objectIDs);
            touser = targetType == enuWeChatMessageTargetObjType.UserID ? ids : null;
            toparty = targetType == enuWeChatMessageTargetObjType.PartyID ? ids : null;
            totag = targetType == enuWeChatMessageTargetObjType.TagID ? ids : null;
        }

        /// <summary>
        /// Fills the field placeholders of the content with the row's values
        /// </summary>
        public virtual void InitDataContent(DataRow row)
        {
        }
    }

    public class clsMessageText : clsMessage
    {
        public clsMessageContentText text { get; set; }
        public clsMessageText() { msgtype = enuWeChatMessageType.text.ToString(); }
        public override void InitDataContent(DataRow row)
        {
            text.content = clsMarkHelper.FillFieldPlaceHolders(text.content, row);
        }
    }

    public class clsMessageImage : clsMessage
    {
        public clsMessageContentImage image { get; set; }
        public clsMessageImage() { msgtype = enuWeChatMessageType.image.ToString(); }
    }

    public class clsMessageVideo : clsMessage
    {
        public clsMessageContentVideo video { get; set; }
        public clsMessageVideo() { msgtype = enuWeChatMessageType.video.ToString(); }
        public override void InitDataContent(DataRow row)
        {
            video.title = clsMarkHelper.FillFieldPlaceHolders(video.title, row);
            video.description = clsMarkHelper.FillFieldPlaceHolders(video.description, row);
        }
    }

    public class clsMessageFile : clsMessage
    {
        public clsMessageContentMedia file { get; set; }
        public clsMessageFile() { msgtype = enuWeChatMessageType.file.ToString(); }
    }

    public class clsMessageTextCard : clsMessage
    {
        public clsMessageContentTextCard textcard { get; set; }
        public clsMessageTextCard() { msgtype = enuWeChatMessageType.textcard.ToString(); }
        public override void InitDataContent(DataRow row)
        {
            textcard.title = clsMarkHelper.FillFieldPlaceHolders(textcard.title, row);
            textcard.description = clsMarkHelper.FillFieldPlaceHolders(textcard.description, row);
            textcard.url = clsMarkHelper.FillFieldPlaceHolders(textcard.url, row);
        }
    }

    public class clsMessageTaskCard : clsMessage
    {
        public clsMessageContentTaskCard taskcard { get; set; }
        public clsMessageTaskCard() { msgtype = enuWeChatMessageType.taskcard.ToString(); }
        public override void InitDataContent(DataRow row)
        {
            taskcard.title = clsMarkHelper.FillFieldPlaceHolders(taskcard.title, row);
            taskcard.description = clsMarkHelper.FillFieldPlaceHolders(taskcard.description, row);
            taskcard.url = clsMarkHelper.FillFieldPlaceHolders(taskcard.url, row);
            taskcard.task_id = clsMarkHelper.FillFieldPlaceHolders(taskcard.task_id, row);
        }
    }

    public class clsMessageContentText
    {
        public string content { get; set; }
    }

    public class clsMessageContentMedia
    {
        public string media_id { get; set; }
    }

    public class clsMessageContentImage : clsMessageContentMedia
    {
    }

    public class clsMessageContentVideo : clsMessageContentMedia
    {
        public string title { get; set; }
        public string description { get; set; }
    }

    public class clsMessageContentTextCard
    {
        public string title { get; set; }
        public string description { get; set; }
        public string url { get; set; }
        public string btntxt { get; set; }
    }

    public class clsMessageContentTaskCard
    {
        public string title { get; set; }
        public string description { get; set; }
        public string url { get; set; }
        public string task_id { get; set; }
        public List<clsContentTaskCardBtn> btn { get; set; }
    }

    public class clsContentTaskCardBtn
    {
        public string key { get; set; }
        public string name { get; set; }
        public string replace_name { get; set; }
        public string color { get; set; }
        public bool is_bold { get; set; }
    }

    public class clsResultMessage
    {
        public int errcode { get; set; }
        public string errmsg { get; set; }

        public override string ToString()
        {
            return string.Format("[{0}] {1}", errcode, errmsg);
        }
    }

    public class clsResultAccessToken : clsResultMessage
    {
        public string access_token { get; set; }
        public int expires_in { get; set; }
    }

    public class clsResultMediaMessage : clsResultMessage
    {
        public string type { get; set; }
        public string media_id { get; set; }
        public string created_at { get; set; }
    }
}
