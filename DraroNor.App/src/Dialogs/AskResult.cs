/*
 * Defines three answers for a dialog: yes, no and cancel.
 */
namespace DraroNor.App.Dialogs;

public enum AskResult { Yes, No, Cancel }
