/*
 * Declares a fixed set of five named marks in the Priralor namespace.
 */
namespace Priralor;

internal enum AppMark
{
    Pin,
    Tower,
    Paw,
    Key,
    Workshop,
}
