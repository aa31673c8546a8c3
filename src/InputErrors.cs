namespace Torlafen.Installer.Application.ViewModel
{
    using System.Windows;

    /// <summary>The input error reason.</summary>
    public enum InputErrors
    {
        /// <summary>Input was empty.</summary>
        EmptyInput,

        /// <summary>Input contained an invalid character.</summary>
        InvalidCharacter,

        /// <summary>Part of the input was not parsable (i.e. a number).</summary>
        ParseError,

        /// <summary>Input has wrong amount of sections.</summary>
        WrongSectionCount,

        /// <summary>Input is too long.</summary>
        TooLong,
    }
}
