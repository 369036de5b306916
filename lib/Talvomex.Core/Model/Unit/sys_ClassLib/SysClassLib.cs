/*
 * Request and answer shapes for the backend's user calls.
 */
namespace Talvomex.Model.Unit.sys_ClassLib
{
    /// <summary>
    /// UserInfo.GetUserHeadImage sends this with UId set to the user's id.
    /// </summary>
    public class sys_GetUserInfo
    {
        public int UId { get; set; }
    }

    public class sys_RelationReqInfo
    {
        public int OwnerId { get; set; }

        public int AttentionId { get; set; }
    }

    public class sys_UsersAnalystsInfo
    {
        public string NickName { get; set; }

        public string HeadImg { get; set; }
    }
}
