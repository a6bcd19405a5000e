/// <summary>A window of the UI, run by its controller.</summary>
public class Window
{
    public readonly object Controller;

    public Window(object _controller)
    {
        Controller = _controller;
    }
}
