namespace GALDALIA.Share.Helper.Services
{
    /// <summary>
    /// Автозапуск программы при входе в Windows
    /// </summary>
    public interface IAutoStartService
    {
        void SetAutoStart(bool enable);

        bool IsAutoStartEnabled();
    }
}
