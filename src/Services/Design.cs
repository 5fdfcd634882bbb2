/*
 * Three display themes: follow the system, light or dark.
 */
namespace Tacho.Services;

public enum Design
{
    System = 0,
    Hell = 1,
    Dunkel = 2,
}
