using Microsoft.UI;
using Microsoft.UI.Xaml.Media;

namespace SPTModManager.Services;

/// <summary>The UI half of <see cref="DbEntry"/>: the tree item's selection marker, recoloured in place.</summary>
public partial record DbEntry
{
    public SolidColorBrush SelectionMarkerBrush { get; } = new(Colors.Transparent);
}
