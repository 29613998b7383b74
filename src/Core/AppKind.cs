/*
 * Defines two application kinds, desktop and store, with explicit integer values.
 */
namespace Sweep.Core;

public enum AppKind
{
    Desktop = 0,
    Store = 1
}
