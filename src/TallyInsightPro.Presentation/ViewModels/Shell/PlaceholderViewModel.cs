/*
 * Base for scaffolded screens: each subclass supplies a title and may replace the default note
 * shown.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace TallyInsightPro.Presentation.ViewModels.Shell;

public abstract partial class PlaceholderViewModel : ObservableObject
{
    public abstract string Title { get; }
    public virtual string Description => "This screen is scaffolded and wired into navigation; implementation is pending.";
}
