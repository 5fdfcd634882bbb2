/*
 * Three kinds of notice, numbered 0 to 2: info, warning, error.
 */
namespace Tacho.Services;

public enum HinweisArt
{
    Info = 0,
    Warnung = 1,
    Fehler = 2,
}
