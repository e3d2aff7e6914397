using MelsaRa.Shared.Lib.Base.Logging;
using Logging = MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.ShutUp10.Lib.Engine.Configuration;
using MelsaRa.ShutUp10.Lib.Engine.Config.Settings;
using System;

namespace MelsaRa.ShutUp10.Lib.Premium.Configuration
{
    /// <summary>
    ///     Keeps track of which profile was last applied, in which form of
    ///     application, and serves as the pre-application baseline for the
    ///     next restore.
    /// </summary>
    /// <remarks>
    ///     <para>
    ///         Single source of truth: every component - the profile list, the
    ///         window header, "revert to previous state" for the next run and
    ///         the in-app apply indicator - reads from this record instead of
    ///         deriving its own interpretation.
    ///     </para>
    ///     <para>
    ///         The value originates from <strong>UserSettingsManager</strong>:
    ///         the pointers live inside <see cref="UserSettings"/> so that the
    ///         existing save and restore plumbing carries them along automatically.
    ///     </para>
    /// </remarks>
    public sealed class ActiveProfileState
    {
        /// <summary>
        ///     Default profile type values - mirror PremiumMain's ExecutionModePreference.DefaultProfileMode.
        ///     Recorded as plain ints because UserSettings must not depend on the UI enum.
        /// </summary>
        public const int DefaultTypeNone = 0;

        /// <summary>
        /// Type 2 and 3 have no named constant here; ActiveProfileDescriber uses them as literals,
        /// so any change must be mirrored there.
        /// </summary>
        public const int DefaultTypeRecommendedOnly = 1;


        /// <summary>
        /// Raised after every Save attempt, including when persisting failed, so listeners always
        /// see the in-memory state.
        /// </summary>
        public event EventHandler? Changed;

        private readonly UserSettingsManager _userSettingsManager;

        public ActiveProfileState(UserSettingsManager userSettingsManager)
        {
            // Settings is read through the manager on each access, so a replaced UserSettings
            // instance is picked up without rebuilding this object.
            _userSettingsManager = userSettingsManager ?? throw new ArgumentNullException(nameof(userSettingsManager));
        }

        #region Persisted state (UserSettings)

        private UserSettings Settings => _userSettingsManager.UserSettings;

        /// <summary>   Id of the profile whose application is currently on the system; null if a default profile type is in effect. </summary>
        public string? ActiveProfileId => Settings.ActiveProfileId;

        /// <summary>   Default profile type behind the parameterless "Activate" commands; 0 = none yet, otherwise one of the *TypeXxx constants. </summary>
        public int ActiveProfileDefaultType => Settings.ActiveProfileDefaultType;

        /// <summary>   When the last profile application took place (UTC); null if there has never been one. </summary>
        public DateTime? AppliedAtUtc => Settings.ActiveProfileAppliedAtUtc;

        /// <summary>   How the application came about. </summary>
        public ActiveProfileOrigin Origin => Settings.ActiveProfileOrigin;

        /// <summary>   True as soon as any profile application has been recorded. </summary>
        public bool HasActiveProfile => !string.IsNullOrEmpty(ActiveProfileId) || ActiveProfileDefaultType > DefaultTypeNone;

        /// <summary>   Pre-application baseline: id of the profile that was installed before the last apply; null = default profile was in effect. </summary>
        public string? BaselineProfileId => Settings.BaselineProfileId;

        /// <summary>   Pre-application baseline default type (0 unless <see cref="BaselineProfileId"/> is null). </summary>
        public int EffectiveBaselineDefaultType
        {
            get
            {
                // An explicit baseline profile id overrides any stored default type, so a leftover
                // type value is ignored.
                if (!string.IsNullOrEmpty(Settings.BaselineProfileId))
                    return DefaultTypeNone;

                // Concrete baseline default types keep their identity.
                // Only an unset or legacy-invalid type falls back to Recommended.
                return Settings.BaselineDefaultProfileType > DefaultTypeNone
                    ? Settings.BaselineDefaultProfileType
                    : DefaultTypeRecommendedOnly;
            }
        }

        #endregion


        #region Mutations

        /// <summary>     Records a profile that has been applied manually or by a command-line run. </summary>
        /// <param name="profileId">    Identifier of the applied profile. </param>
        /// <param name="origin">       How the application came about. </param>
        public void SetAppliedProfile(string profileId, ActiveProfileOrigin origin)
        {
            // Empty ids are ignored silently: nothing is changed, saved or raised.
            if (string.IsNullOrEmpty(profileId))
                return;

            Settings.ActiveProfileId = profileId;
            Settings.ActiveProfileDefaultType = DefaultTypeNone;
            Settings.ActiveProfileAppliedAtUtc = DateTime.UtcNow;
            Settings.ActiveProfileOrigin = origin;

            // keep the parameterless restore pair aligned with the explicit pointer
            Settings.BaselineProfileId = profileId;
            // Setting the baseline to the profile just applied means a later parameterless restore
            // targets that profile, not the one before it.
            Settings.BaselineDefaultProfileType = DefaultTypeNone;

            Save($"active profile set to '{profileId}' ({origin})");
        }

        /// <summary>     Records a default profile type that became active via the parameterless "Activate" commands. </summary>
        public void SetAppliedDefaultProfile(int defaultProfileType, ActiveProfileOrigin origin)
        {
            // Zero and negative types are ignored; with no matching branch elsewhere they would
            // leave HasActiveProfile false.
            if (defaultProfileType <= DefaultTypeNone)
                return;

            Settings.ActiveProfileId = null;
            Settings.ActiveProfileDefaultType = defaultProfileType;
            Settings.ActiveProfileAppliedAtUtc = DateTime.UtcNow;
            Settings.ActiveProfileOrigin = origin;

            // keep the parameterless restore pair aligned with the explicit pointer
            Settings.BaselineProfileId = null;
            // The id is cleared first so EffectiveBaselineDefaultType returns this type rather
            // than DefaultTypeNone.
            Settings.BaselineDefaultProfileType = defaultProfileType;

            Save($"active profile set to default type {defaultProfileType} ({origin})");
        }

        /// <summary>     Re-bases the restore target without changing what is currently applied. </summary>
        /// <remarks>     Used when editor changes are saved against the profile that is currently applied:
        ///             the system state moves there wholesale, so that profile must become the restore target. </remarks>
        public void SetBaselineProfile(string profileId)
        {
            // Only the baseline moves; ActiveProfileId, timestamp and origin stay as they are.
            if (string.IsNullOrEmpty(profileId))
                return;

            Settings.BaselineProfileId = profileId;
            Settings.BaselineDefaultProfileType = DefaultTypeNone;

            Save($"baseline moved to '{profileId}' (active profile unchanged)");
        }

        /// <summary>     Forgets a profile that no longer exists anywhere in the system. </summary>
        public bool ClearIfActive(string profileId)
        {
            if (string.IsNullOrEmpty(profileId))
                return false;

            // Ids are compared case-insensitively, matching IsActiveProfile in
            // ActiveProfileDescriber.
            bool wasActive = string.Equals(Settings.ActiveProfileId, profileId, StringComparison.OrdinalIgnoreCase);
            bool wasBaseline = string.Equals(Settings.BaselineProfileId, profileId, StringComparison.OrdinalIgnoreCase);

            // No match means no save and no Changed event; the return value tells the caller
            // whether anything was touched.
            if (!wasActive && !wasBaseline)
                return false;

            if (wasActive)
            {
                Settings.ActiveProfileId = null;
                Settings.ActiveProfileDefaultType = DefaultTypeNone;
                Settings.ActiveProfileAppliedAtUtc = null;
                // Clearing the active record resets HasActiveProfile to false, so the UI shows the
                // "no profile" hint.
                Settings.ActiveProfileOrigin = ActiveProfileOrigin.Unknown;
            }

            if (wasBaseline)
            {
                Settings.BaselineProfileId = null;
                // With both baseline fields cleared, EffectiveBaselineDefaultType falls back to
                // Recommended.
                Settings.BaselineDefaultProfileType = DefaultTypeNone;
            }

            Save($"cleared references to deleted profile '{profileId}'");

            return true;
        }

        /// <summary>     Adopts the restore baseline from a pre-feature installation as the active record (only when nothing has been recorded yet). </summary>
        /// <remarks>     The restore semantics were unchanged back then, so the old baseline still
        ///             describes what is applied rather than guessing from ambiguous signals. </remarks>
        public void MigrateLegacyBaseline()
        {
            // Runs once in effect: after any recorded apply, or after a successful migration, this
            // returns early.
            if (HasActiveProfile)
                return;

            if (!string.IsNullOrEmpty(Settings.BaselineProfileId))
            {
                Settings.ActiveProfileId = Settings.BaselineProfileId;
                Settings.ActiveProfileDefaultType = DefaultTypeNone;
            }
            else if (Settings.BaselineDefaultProfileType > DefaultTypeNone)
            {
                Settings.ActiveProfileId = null;
                Settings.ActiveProfileDefaultType = Settings.BaselineDefaultProfileType;
            }
            else
            {
                // Nothing to adopt; return without saving so no Changed event fires.
                return;
            }

            // The timestamp is left null because the legacy data holds no apply time.
            Settings.ActiveProfileOrigin = ActiveProfileOrigin.Unknown;
            Save("adopted legacy baseline as active profile");
        }

        #endregion


        #region State snapshot

        /// <summary>   Immutable snapshot of the pointer state - used to set the indicator back to the pre-apply state when an apply is aborted. </summary>
        public sealed class Snapshot
        {
            /// <summary>
            /// Fields mirror the six persisted pointer values one-to-one; adding a persisted field
            /// needs a matching entry here, in Capture and in Restore.
            /// </summary>
            public string? ActiveProfileId         { get; init; }
            public int     ActiveProfileDefaultType { get; init; }
            public DateTime? AppliedAtUtc          { get; init; }
            public ActiveProfileOrigin Origin      { get; init; }
            public string? BaselineProfileId       { get; init; }
            public int     BaselineDefaultProfileType { get; init; }
        }

        /// <summary>   Captures the current pointer state so an aborted operation can restore it exactly. </summary>
        public Snapshot Capture()
        {
            return new Snapshot
            {
                ActiveProfileId = Settings.ActiveProfileId,
                ActiveProfileDefaultType = Settings.ActiveProfileDefaultType,
                AppliedAtUtc = Settings.ActiveProfileAppliedAtUtc,
                Origin = Settings.ActiveProfileOrigin,
                BaselineProfileId = Settings.BaselineProfileId,
                BaselineDefaultProfileType = Settings.BaselineDefaultProfileType,
            };
        }

        /// <summary>   Restores a previously captured pointer state. </summary>
        public void Restore(Snapshot? snapshot)
        {
            // A null snapshot is a no-op, so callers can pass whatever Capture result they hold.
            if (snapshot is null)
                return;

            Settings.ActiveProfileId = snapshot.ActiveProfileId;
            Settings.ActiveProfileDefaultType = snapshot.ActiveProfileDefaultType;
            Settings.ActiveProfileAppliedAtUtc = snapshot.AppliedAtUtc;
            Settings.ActiveProfileOrigin = snapshot.Origin;
            Settings.BaselineProfileId = snapshot.BaselineProfileId;
            Settings.BaselineDefaultProfileType = snapshot.BaselineDefaultProfileType;

            // Restoring also raises Changed so the indicator returns to the pre-apply state.
            Save("restored profile pointers from pre-apply snapshot");
        }

        #endregion


        #region Persistence

        /// <summary>
        /// Persistence failures are swallowed and only logged; the in-memory settings keep the new
        /// values either way.
        /// </summary>
        private void Save(string reason)
        {
            try
            {
                _userSettingsManager.Save();
                Logging.Internals.Log?.Debug($"ActiveProfileState: {reason}");
            }
            catch (Exception ex)
            {
                Logging.Internals.Log?.Debug(ex, $"ActiveProfileState: failed to persist ({reason})");
            }

            Changed?.Invoke(this, EventArgs.Empty);
        }

        #endregion

    }
}
