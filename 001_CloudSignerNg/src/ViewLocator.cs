/*
 * Maps view models to views by a naming convention for Avalonia data templates: Match accepts any
 * ViewModelBase, and Build creates the view.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using CloudSignerNg.Localizer;
using CloudSignerNg.ViewModels;

namespace CloudSignerNg;

public class ViewLocator : IDataTemplate
{
    public Control Build(object data)
    {
        if (data is null)
        {
            return new TextBlock { Text = Localizer.Localizer.Instance["ViewLocator_NotFoundNull"] };
        }

        // Every "ViewModel" occurrence is replaced, so CloudSignerNg.ViewModels.AboutViewModel
        // becomes CloudSignerNg.Views.AboutView.
        var name = data.GetType().FullName!.Replace("ViewModel", "View");
        var type = Type.GetType(name);

        if (type != null)
        {
            // The view type needs a public parameterless constructor.
            return (Control)Activator.CreateInstance(type)!;
        }

        return new TextBlock { Text = Localizer.Localizer.Instance["ViewLocator_NotFound"] + name };
    }

    public bool Match(object data)
    {
        return data is ViewModelBase;
    }
}
