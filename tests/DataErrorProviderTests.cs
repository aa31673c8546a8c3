/*
 * Checks that the error provider keeps a set of errors per property name, treats null and the
 * empty string as one key, and raises ErrorsChanged only when a property's errors really change.
 */
namespace Torlafen.Installer.Application.ViewModel.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Xunit;

    public class DataErrorProviderTests
    {
        [Fact]
        public void ErrorsAreKeptPerPropertyAndEachRealChangeIsRaised()
        {
            var provider = new DictionaryDataErrorProvider<InputErrors>();
            var raised = new List<string>();
            provider.ErrorsChanged += (s, e) => raised.Add(e.PropertyName);

            provider.AddError("Ip", InputErrors.EmptyInput);
            provider.AddError("Ip", InputErrors.TooLong);
            // A duplicate is neither stored nor raised, so the four adds give three events.
            provider.AddError("Ip", InputErrors.EmptyInput);
            provider.AddError("", InputErrors.ParseError);

            Assert.True(provider.HasErrors);
            Assert.Equal("EmptyInput TooLong", string.Join(" ", provider.GetErrors("Ip").Cast<object>()));
            Assert.Equal("ParseError", string.Join(" ", provider.GetErrors(null).Cast<object>()));
            // A property with no errors gives null, not an empty list.
            Assert.Null(provider.GetErrors("Mask"));
            Assert.Equal(new[] { "Ip", "Ip", "" }, raised);

            raised.Clear();
            provider.ClearErrors("Ip");
            // The second clear of Ip and the clear of Mask change nothing and raise nothing.
            provider.ClearErrors("Ip");
            provider.ClearErrors("Mask");
            Assert.True(provider.HasErrors);
            provider.ClearErrors(null);

            Assert.False(provider.HasErrors);
            Assert.Null(provider.GetErrors("Ip"));
            Assert.Equal(new[] { "Ip", "" }, raised);
            // Adding under null throws, although clearing null is allowed.
            Assert.Throws<ArgumentNullException>(() => provider.AddError(null, InputErrors.EmptyInput));
        }
    }
}
