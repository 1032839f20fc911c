/*
 * Lists recognition engine choices: Auto plus four named engines.
 */
namespace DraroNor.App.Recognition;

public enum Engine { Auto, WindowsInk, CloudAi, WindowsOcr, BuiltIn }
