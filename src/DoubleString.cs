/*
 * Holds one include pair: a header name and the file including it.
 */
namespace ConsoleApplication2 {
  class DoubleString {
    public string Include;
    public string Reference;
  }
}
