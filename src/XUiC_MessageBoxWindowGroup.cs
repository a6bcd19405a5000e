// There is no renderer in this build: opening the message box writes its title and text to standard
// output.
using System;

public class XUiC_MessageBoxWindowGroup
{
    public enum MessageBoxTypes
    {
        OK,
    }

    public const string ID = "messageBox";

    public void ShowMessage(string _title, string _text, MessageBoxTypes _type)
    {
        Console.WriteLine($"[MessageBox {_type}] {_title}\n{_text}");
    }
}
