/*
 * Keeps windows by id: a repeated Add replaces, an unknown id gives default, not an exception.
 */
using System.Collections.Generic;

public class WindowManager
{
    private readonly Dictionary<string, Window> windows = new Dictionary<string, Window>();

    public void Add(string _id, Window _window) => windows[_id] = _window;

    public Window GetWindow(string _id) => windows.GetValueOrDefault(_id);
}
