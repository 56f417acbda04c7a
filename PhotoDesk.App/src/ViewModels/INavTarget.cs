/*
 * Requires each implementer to expose a read-only string tag, NavTag.
 */
namespace PhotoDesk.ViewModels;

public interface INavTarget
{
    string NavTag { get; }
}
