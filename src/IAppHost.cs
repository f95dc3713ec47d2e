/*
 * Host operations the app calls: posting JSON, window controls, opening folders.
 */
namespace Sender.Desktop;

public interface IAppHost
{
    void Post(string json);
    void Minimize();
    void ToggleMaximize();
    void Close();
    void OpenFolder(string path);
}
