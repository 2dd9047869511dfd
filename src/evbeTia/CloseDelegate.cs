/*
 * Declares CloseDelegate, a delegate type that takes no arguments and returns nothing.
 */
namespace evbeTia
{
    delegate void CloseDelegate();
}
