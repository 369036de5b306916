/*
 * Holds three string properties for an analyst: a head image, a nick name and an area.
 */
namespace Talvomex.Models
{
    public class AnalystInfoModel
    {
        public AnalystInfoModel()
        {
        }

        public string HeadImage { get; set; }
        public string NickName { get; set; }
        public string Area { get; set; }
    }
}
