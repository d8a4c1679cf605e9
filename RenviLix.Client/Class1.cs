/*
 * Declares an empty public class with no members or behavior.
 */
#nullable enable
namespace RenviLix.Client;

public class Class1;
