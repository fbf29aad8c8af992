/*
 * Declares two enums: the start-up choices and the three trial-blocked outcomes.
 */
using System.Windows;
using DalvaNiaWPF.Localization;

namespace DalvaNiaWPF.Views
{
    public enum WelcomeChoice { Cancelled, NewEmpty, AIAssistant, OpenExisting, OpenLastClosed, StartTrial }
    public enum TrialBlockedResult { Verified, NeedsWorkspaceChange, Exit }
}
