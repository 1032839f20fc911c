/*
 * Defines the live tool modes and four instrument kinds.
 */
namespace DraroNor.App.Tools;

public enum LiveTool { Mouse, Pen, Marker, Eraser }

public enum InstrumentKind { Ruler, Protractor, SetSquare, Compass }
