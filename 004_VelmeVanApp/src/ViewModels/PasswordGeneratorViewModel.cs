/*
 * Keeps the generator options as observable properties and builds a new password through
 * KeePassLib whenever one of them changes, and once at construction. Generate fills a PwProfile
 * either from a pattern or from the ticked character classes. It writes the result, or an empty
 * string, to GeneratedPassword, and sets a localised Error message when nothing can be produced.
 * Changes to GeneratedPassword and Error raise notifications for the computed quality and error
 * properties, so the meter and error text follow each run.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VelmeVan.App.Localisation;
using KeePassLib.Cryptography;
using KeePassLib.Cryptography.PasswordGenerator;

namespace VelmeVan.App.ViewModels;

/// <summary>
/// A standalone password generator. Wraps <see cref="PwGenerator"/>
/// / <see cref="PwProfile"/> from KeePassLib.
/// </summary>
public sealed partial class PasswordGeneratorViewModel : ViewModelBase
{
    /// <summary>
    /// Each option field below has a change hook further down that calls Generate, so setting any
    /// of them reruns generation at once.
    /// </summary>
    [ObservableProperty] private int _length = 20;
    [ObservableProperty] private bool _useUpperCase = true;
    [ObservableProperty] private bool _useLowerCase = true;
    [ObservableProperty] private bool _useDigits = true;
    [ObservableProperty] private bool _useSpecial = true;
    [ObservableProperty] private bool _excludeLookAlike;
    [ObservableProperty] private bool _noRepeatingCharacters;
    [ObservableProperty] private string _excludeCharacters = string.Empty;
    [ObservableProperty] private bool _usePattern;
    [ObservableProperty] private string _pattern = "ulll\\-dddd";

    [ObservableProperty] private string _generatedPassword = string.Empty;
    [ObservableProperty] private string _error = string.Empty;

    public bool HasError => Error.Length > 0;

    public PasswordGeneratorViewModel()
    {
        // Runs once so the view shows a password for the defaults (20 characters, all four
        // classes) before any option is touched.
        Generate();
    }

    [RelayCommand]
    private void Generate()
    {
        // Cleared first so that an error left by an earlier run disappears once a later run
        // succeeds.
        Error = string.Empty;

        // The length is raised to at least 1 before the cast, so zero or negative input asks for
        // one character instead of wrapping to a huge uint; for example, -5 becomes 1.
        var profile = new PwProfile
        {
            Length = (uint)Math.Max(1, Length),
            ExcludeLookAlike = ExcludeLookAlike,
            NoRepeatingCharacters = NoRepeatingCharacters,
            ExcludeCharacters = ExcludeCharacters,
        };

        if (UsePattern)
        {
            profile.GeneratorType = PasswordGeneratorType.Pattern;
            profile.Pattern = Pattern;
        }
        else
        {
            // The set is emptied first so that it holds only the ticked classes.
            profile.CharSet.Clear();
            if (UseUpperCase) profile.CharSet.Add(PwCharSet.UpperCase);
            if (UseLowerCase) profile.CharSet.Add(PwCharSet.LowerCase);
            if (UseDigits) profile.CharSet.Add(PwCharSet.Digits);
            if (UseSpecial) profile.CharSet.Add(PwCharSet.PrintableAsciiSpecial);
            // With all four classes unticked the set is empty, so the run stops here, without
            // calling the generator, and shows the same message that InvalidCharSet maps to.
            if (profile.CharSet.Size == 0)
            {
                GeneratedPassword = string.Empty;
                Error = Strings.Get("GeneratorKeinZeichenvorrat");
                return;
            }
        }

        var result = PwGenerator.Generate(out var password, profile, null, null);
        // On failure the shown password is blanked rather than left at the previous value.
        GeneratedPassword = result == PwgError.Success ? password.ReadString() : string.Empty;

        if (result != PwgError.Success)
        {
            // Known failure codes map to their own resource keys, and any other code falls back to
            // a generic one.
            string messageKey = result switch
            {
                PwgError.TooFewCharacters => "GeneratorZuWenigZeichen",
                PwgError.InvalidCharSet => "GeneratorKeinZeichenvorrat",
                PwgError.InvalidPattern => "GeneratorUngueltigesMuster",
                _ => "GeneratorFehlgeschlagen",
            };
            Error = Strings.Get(messageKey);
        }
    }

    /// <summary>
    /// KeePass's own entropy estimate of the generated value, in bits — drives the
    /// quality meter.
    /// </summary>
    public uint QualityBits => QualityEstimation.EstimatePasswordBits(GeneratedPassword.ToCharArray());

    /// <summary>
    /// <see cref="QualityBits"/> mapped into a 0..1 fraction for the progress bar, using
    /// 128 bits as the "strong" border.
    /// </summary>
    public double QualityFraction => Math.Clamp(QualityBits / 128.0, 0.0, 1.0);

    public string QualityText => Strings.Format("GeneratorStaerke", QualityBits);

    /// <summary>
    /// The toolkit calls these hooks only when a setter receives a value different from the current
    /// one.
    /// </summary>
    partial void OnLengthChanged(int value) => Generate();
    partial void OnUseUpperCaseChanged(bool value) => Generate();
    partial void OnUseLowerCaseChanged(bool value) => Generate();
    partial void OnUseDigitsChanged(bool value) => Generate();
    partial void OnUseSpecialChanged(bool value) => Generate();
    partial void OnExcludeLookAlikeChanged(bool value) => Generate();
    partial void OnNoRepeatingCharactersChanged(bool value) => Generate();
    partial void OnExcludeCharactersChanged(string value) => Generate();
    partial void OnUsePatternChanged(bool value) => Generate();
    partial void OnPatternChanged(string value) => Generate();

    /// <summary>
    /// The quality properties are computed from GeneratedPassword, so they need explicit
    /// notifications whenever it changes.
    /// </summary>
    partial void OnGeneratedPasswordChanged(string value)
    {
        OnPropertyChanged(nameof(QualityBits));
        OnPropertyChanged(nameof(QualityFraction));
        OnPropertyChanged(nameof(QualityText));
    }

    /// <summary>
    /// HasError is computed from Error and so must be announced by hand.
    /// </summary>
    partial void OnErrorChanged(string value) => OnPropertyChanged(nameof(HasError));
}
