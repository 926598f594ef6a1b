/*
 * Walks up the Parent chain from a control and returns the nearest ancestor of type T, or null if
 * none exists.
 */
using Avalonia;
using Avalonia.Controls;

namespace Fieldbench.App.Views;

internal static class AncestorFinder
{
	public static T? FindAncestorOfType<T>(this Control control) where T : Control
	{
		// The search starts at the parent, so the control itself is never returned, even when it
		// is a T.
		StyledElement? styledElement = control.Parent;
		while (styledElement != null)
		{
			if (styledElement is T)
			{
				return styledElement as T;
			}
			styledElement = styledElement.Parent;
		}
		return null;
	}
}
