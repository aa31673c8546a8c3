namespace Torlafen.Installer.Application.ViewModel
{
    /// <summary>Represents the various possible states of an action.</summary>
    public enum ActionState
    {
        /// <summary>Ready for action prior to 'InProgress'.</summary>
        Ready,

        /// <summary>
        /// Action currently in progress, default for most actions to start with or be reset to.
        /// </summary>
        InProgress,

        /// <summary>Cancelled before completion, possibly with a reason for cancel.</summary>
        Cancelled,

        /// <summary>Failed to do some part of the action.</summary>
        Failed,

        /// <summary>Completed the action in full.</summary>
        Finished,
    }
}
