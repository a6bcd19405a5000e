/// <summary>The local player's UI, with the message box registered in its window manager.</summary>
public class LocalPlayerUI
{
    public static LocalPlayerUI primaryUI;

    public readonly WindowManager windowManager = new WindowManager();

    public LocalPlayerUI()
    {
        windowManager.Add(XUiC_MessageBoxWindowGroup.ID, new Window(new XUiC_MessageBoxWindowGroup()));
    }
}
