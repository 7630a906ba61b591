using Avalonia.Controls;
using Avalonia.Controls.Templates;
using WatermarkDesktop.ViewModels;

namespace WatermarkDesktop;

/// <summary>
/// Shows each screen's view model with the view of the same name: XxxViewModel -> Views.XxxView.
/// </summary>
public class ViewLocator : IDataTemplate
{
    public Control Build(object data)
    {
        var name = data.GetType().FullName!.Replace("ViewModel", "View");
        var type = Type.GetType(name);
        return type != null ? (Control)Activator.CreateInstance(type)! : new TextBlock { Text = "Not Found: " + name };
    }

    public bool Match(object data) => data is ViewModelBase;
}
