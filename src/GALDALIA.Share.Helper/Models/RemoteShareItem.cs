namespace GALDALIA.Share.Helper.Models
{
    /// <summary>
    /// Раздача пользователя на сервере (вкладка «Раздачи на сервере»)
    /// </summary>
    public class RemoteShareItem : ShareManagementInfo
    {
        public bool IsZipReady { get; set; }
    }
}
