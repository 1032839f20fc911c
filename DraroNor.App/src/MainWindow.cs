/*
 * Declares the state that the partial MainWindow files share: the controller, the layout grids,
 * the board views and the chrome controls rebuilt by BuildChrome, the floating windows, and the
 * timers for toasts, autosave and recording.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Threading;
using DraroNor.App.Controls;
using DraroNor.App.Recognition;
using DraroNor.App.Tools;
using DraroNor.Core;

namespace DraroNor.App;

/// <summary>One full-screen window: one or two boards, overlay tools, draw-anywhere pen. While the
/// teacher is on the desktop, a floating window (FloatWindow) stands in for it.</summary>
public sealed partial class MainWindow : Window
{
    private readonly BoardController _c;
    private readonly Grid _root, _boards, _overlay;
    private readonly InstrumentLayer _layer = new();
    /// <summary>
    /// The board arrays have three slots so boards 1 and 2 index directly; slot 0 stays empty.
    /// </summary>
    private readonly BoardView[] _bv = new BoardView[3];
    private MathPen? _math;
    private readonly AspectHost[] _host = new AspectHost[3];
    private readonly Border[] _activeBar = new Border[3];
    private readonly Line _divider;
    /// <summary>
    /// The chrome fields start null and are assigned by BuildChrome on load.
    /// </summary>
    private TextBlock _lblL = null!, _lblR = null!, _indicator = null!, _title = null!, _dirty = null!;
    private Grid _topBar = null!;
    /// <summary>
    /// The shown half of a joined board in single view: 0 is left, 1 is right.
    /// </summary>
    private int _half;
    private Border _pill = null!;
    private readonly TileButton[] _pen = new TileButton[3];
    private TileButton _tSelect = null!, _tSmart = null!, _tZoom = null!;
    private Border _zoomBar = null!;
    private TextBlock _zoomPct = null!;
    private QuickBubble? _bubble;
    private AssistantBubble? _assistant;
    private SmartInk _smart = null!;
    private Border _selBar = null!;
    private TileButton _tColour = null!, _tEraser = null!, _tUndo = null!, _tRedo = null!, _tMenu = null!;
    private FrameworkElement _toolbar = null!;   // the original bottom tools, hideable
    private Border _menuPanel = null!, _palette = null!, _more = null!, _sorter = null!, _toast = null!;
    private StackPanel _menuItems = null!, _moreBody = null!, _sorterBody = null!;
    private FloatWindow? _float;
    private LiveAnnotate? _live;
    /// <summary>
    /// Hides the toast; Toast sets the interval for each message.
    /// </summary>
    private readonly DispatcherTimer _toastTimer = new() { Interval = TimeSpan.FromSeconds(2.5) };
    /// <summary>
    /// Triggers an autosave every 45 seconds.
    /// </summary>
    private readonly DispatcherTimer _autosave = new() { Interval = TimeSpan.FromSeconds(45) };
    private bool _liveDirty;          // live-ink overlay repaint
    private bool _contentDirty;       // whole-board repaint
    private bool _menuOpen;
    private readonly DispatcherTimer _recTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// The Environment.TickCount64 value of the last desktop switch, used for the 600 ms debounce.
    /// </summary>
    private long _lastDesktop;
    private bool _sharing;
}
