/*
 * Represents one language by a short code and a long name, where either can be derived from the
 * other through Lang lookups when only one is set. Equality and hashing both use the resolved
 * short name, ignoring case, so instances built from a code or from a name can match. Each name
 * setter raises change notifications for every property computed from it. DisplayFlag falls back
 * to an svg resource path built from the short name unless a flag is set explicitly.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Zenvitor.CommUtilities.Native;
using Zenvitor.VideoEditor.Annotations;
using Zenvitor.VideoEditor.Infrastructure;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

namespace Zenvitor.VideoEditor.Localization.Helper
{
    /// <summary>
    ///     Encapture language prorerties
    /// </summary>
    internal class LanguageInfo : ReactiveObjectEx, IEquatable<LanguageInfo>
    {
        #region Equality members

        public bool Equals(LanguageInfo other)
        {
            if (ReferenceEquals(other, null)) return false;
            if (ReferenceEquals(this, other)) return true;
            // Uses the ShortName property rather than the field, so an instance holding only a
            // long name can equal one holding the matching code.
            return StringComparer.OrdinalIgnoreCase.Equals(ShortName, other.ShortName);
        }

        public override bool Equals(object obj)
        {
            if (obj == null) return false;
            if (ReferenceEquals(this, obj)) return true;
            // The exact type check means a subclass instance never equals a base instance, which
            // keeps equality symmetric.
            if (obj.GetType() != GetType()) return false;
            return Equals((LanguageInfo) obj);
        }

        public override int GetHashCode()
        {
            if (ShortName == null)
                return 0;
            // Uses the same ignore-case comparer as Equals, so "EN" and "en" give equal hashes as
            // well as comparing equal.
            return StringComparer.OrdinalIgnoreCase.GetHashCode(ShortName);
        }

        public static bool operator ==(LanguageInfo left, LanguageInfo right)
        {
            // The static object.Equals returns true when both sides are null and false when only
            // one is, and otherwise calls the virtual Equals.
            return Equals(left, right);
        }

        public static bool operator !=(LanguageInfo left, LanguageInfo right)
        {
            return !Equals(left, right);
        }

        #endregion

        private string _shortName;
        private string _longName;
        private string _displayFlag;


        public override string ToString()
        {
            // Negative widths left-align and pad each column, so lines for several languages line
            // up when printed one after another.
            return $"{ShortName,-4} {LongName,-20} {DisplayName,-20} {DisplayFlag}";
        }

        /// <summary>
        ///     Filters the specified lang name or code.
        /// </summary>
        /// <param name="langNameOrCode">The lang name or code.</param>
        public bool Is(string langNameOrCode)
        {
            // A null argument matches when the corresponding name also resolves to null.
            return string.Equals(langNameOrCode, ShortName, StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(langNameOrCode, LongName, StringComparison.OrdinalIgnoreCase);
        }

        public IDictionary<string, string> Items { get; set; }

        public string ShortName
        {
            get
            {
                // An explicitly set code wins; otherwise the code is looked up from the long name,
                // and a blank long name gives null instead of a lookup.
                return _shortName
                       ?? (string.IsNullOrWhiteSpace(_longName) ? null : Lang.GetLangCode(_longName));
            }
            set
            {
                if (EqualityComparer<string>.Default.Equals(_shortName, value)) return;

                this.RaisePropertyChanging();
                this._shortName = value;
                this.RaisePropertyChanged();
                // LongName, DisplayName and DisplayFlag can all be computed from the short name,
                // so bindings to them must refresh too.
                this.RaisePropertyChanged(nameof(LongName));
                this.RaisePropertyChanged(nameof(DisplayName));
                this.RaisePropertyChanged(nameof(DisplayFlag));
            }
        }

        public string LongName
        {
            get
            {
                return _longName
                       ?? (string.IsNullOrWhiteSpace(_shortName) ? null : Lang.GetLangName(_shortName));
            }
            set
            {
                if (EqualityComparer<string>.Default.Equals(_longName, value)) return;

                this.RaisePropertyChanging();
                this._longName = value;
                this.RaisePropertyChanged();
                this.RaisePropertyChanged(nameof(ShortName));
                this.RaisePropertyChanged(nameof(DisplayName));
                this.RaisePropertyChanged(nameof(DisplayFlag));
            }
        }

        [Browsable(false)]
        public string DisplayName => Lang.GetLanguageDisplayName(ShortName ?? LongName);

        [Browsable(false)]
        public string DisplayFlag
        {
            // With no explicit flag, a ShortName of "de" gives a path ending in
            // Localization/de.svg.
            get { return _displayFlag ?? $"pack://application:,,,/Localization/{ShortName}.svg"; }
            // Setting null removes the override and restores the path derived from the short name.
            set { this.RaiseAndSetIfChanged(ref _displayFlag, value); }
        }
    }
}
