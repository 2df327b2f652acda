/*
 * Declares a delegate that maps original content text to new text.
 */
namespace PrilaNor.BISuit.Utilities.Email
{
    public delegate string eventEmailContentVariableParseHandler(string origContent);
}
