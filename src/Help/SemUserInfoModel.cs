/*
 * Plain data holder of ten string properties with public getters and setters and no logic, so each
 * property stays null until assigned.
 */
namespace ScreeRecSetup.Help
{
    public class SemUserInfoModel
    {
        public string Groupid { get; set; }
        public string Y_adid { get; set; }
        public string FName { get; set; }
        public string Planid { get; set; }
        public string ID { get; set; }
        public string keywordid { get; set; }
        public string ad_id { get; set; }
        public string cid { get; set; }

        public string yclid { get; set; }
        public string gclid { get; set; }

    }
}
