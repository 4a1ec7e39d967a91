namespace GALDALIA.Share.Helper.Services
{
    /// <summary>
    /// Пункт «Поделиться через Share» в контекстном меню Проводника
    /// </summary>
    public interface IContextMenuService
    {
        bool Install();

        bool Uninstall();

        bool IsInstalled();
    }
}
