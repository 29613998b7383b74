/*
 * Ranks confidence in three levels, where lower values mean greater certainty.
 */
namespace Sweep.Core;

public enum Conf
{
    Certain = 0,
    Likely = 1,
    Possible = 2
}
