using System;
using System.Windows.Markup;
using ZalvoRix.Core.Services;

namespace ZalvoRix.App.Mvvm;

/// <summary>
/// Lets XAML show its texts through L10n.T: {m:L10n 'Play', 'Jugar'}.
/// </summary>
[MarkupExtensionReturnType(typeof(string))]
public sealed class L10nExtension : MarkupExtension
{
    private readonly string _english;
    private readonly string _spanish;

    public L10nExtension(string english, string spanish)
    {
        _english = english;
        _spanish = spanish;
    }

    public override object ProvideValue(IServiceProvider serviceProvider) => L10n.T(_english, _spanish);
}
