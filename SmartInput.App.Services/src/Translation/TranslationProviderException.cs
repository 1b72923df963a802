/*
 * An InvalidOperationException subtype carrying only a message, so provider failures can be caught
 * apart from other InvalidOperationExceptions.
 */
using SmartInput.Core.Diagnostics;
using SmartInput.Core.Settings;
using SmartInput.Core.Text.Localization;

namespace SmartInput.App.Services.Translation;

internal sealed class TranslationProviderException : InvalidOperationException
{
	public TranslationProviderException(string message)
		: base(message)
	{
	}
}
