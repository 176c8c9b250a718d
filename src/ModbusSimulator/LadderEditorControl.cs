/*
 * Hosts a ladder-program editor made of a toolbar of element and structure buttons, a hand-painted
 * canvas inside a scrolling panel, and a two-label status bar. The edited LsProject lives in
 * _project. Every command changes it in place and then calls AfterEdit, which normalizes the
 * project, records a JSON snapshot for undo when the text changed, clears folding and
 * multi-selection, repaints and raises Changed. No layout is stored: BuildLayout recomputes every
 * rung position from the project and the fold set whenever painting, hit testing, fold toggling or
 * scrolling needs one, so drawing and mouse hits use the same numbers. The selection is a group of
 * index fields plus an optional shift-click list, and CurrentTarget resolves it to the LsItem or
 * LsOutput that commands act on. Live colouring reads a probe dictionary, and a PlcRuntime
 * supplies scan status and accepts forced bit writes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using System.Globalization;
using zenrelin.ModbusSimulator.vJiGl01UUJfXfNWas3;

namespace zenrelin.ModbusSimulator
{
    /// <summary>
    /// Its public surface is the project get/set, the external-variable and probe feeds, the
    /// runtime hookup, live refresh, rung navigation, undo/redo and the Changed event; every other
    /// member is private editing logic.
    /// </summary>
    internal sealed class LadderEditorControl : UserControl
    {
        /// <summary>
        /// Canvas palette. CBg clears the canvas, WirePen picks CWire for unpowered wires and CLive
        /// for powered ones, and CSym, CLabel and CSub colour symbols, top captions and bottom
        /// captions.
        /// </summary>
        private static readonly Color CBg = Color.FromArgb(244, 246, 248);
        private static readonly Color CLine = Color.FromArgb(227, 231, 236);
        private static readonly Color CWire = Color.FromArgb(170, 179, 191);
        private static readonly Color CLive = Color.FromArgb(22, 163, 74);
        private static readonly Color CSym = Color.FromArgb(75, 85, 99);
        private static readonly Color CLabel = Color.FromArgb(55, 65, 81);
        private static readonly Color CSub = Color.FromArgb(138, 148, 162);
        private static readonly Color CNum = Color.FromArgb(154, 163, 175);
        private static readonly Color CAccent = Color.FromArgb(37, 99, 235);

        /// <summary>
        /// Colours for the per-rung header bar. DrawSectionHeader uses the Active background and
        /// CAccent underline for the rung that holds the selection.
        /// </summary>
        private static readonly Color CHeadBg = Color.FromArgb(233, 236, 240);
        private static readonly Color CHeadBgActive = Color.FromArgb(216, 231, 252);
        private static readonly Color CHeadLine = Color.FromArgb(211, 217, 226);
        private static readonly Color CHeadText = Color.FromArgb(43, 52, 68);

        /// <summary>
        /// Static fonts shared by every editor instance. The family names come from
        /// ModbusStudioText lookups, and sizes are in points.
        /// </summary>
        private static readonly Font FLbl = new Font(ModbusStudioText.T(0x45D8), 9f, FontStyle.Regular, GraphicsUnit.Point);
        private static readonly Font FSub = new Font(ModbusStudioText.T(0x45D8), 8f, FontStyle.Regular, GraphicsUnit.Point);
        private static readonly Font FNum = new Font(ModbusStudioText.T(0x45D8), 8.5f, FontStyle.Regular, GraphicsUnit.Point);
        private static readonly Font FUi = new Font(ModbusStudioText.T(0x9D66), 9f, FontStyle.Regular, GraphicsUnit.Point);
        private static readonly Font FTitle = new Font(ModbusStudioText.T(0x9D66), 9.5f, FontStyle.Bold, GraphicsUnit.Point);
        private static readonly Font FChip = new Font(ModbusStudioText.T(0x9D66), 7.5f, FontStyle.Bold, GraphicsUnit.Point);
        private static readonly Font FAddr = new Font(ModbusStudioText.T(0x9D66), 9f, FontStyle.Regular, GraphicsUnit.Point);
        private static readonly Font FAddrSmall = new Font(ModbusStudioText.T(0x9D66), 7.5f, FontStyle.Regular, GraphicsUnit.Point);

        /// <summary>
        /// Centres text both ways. It is used for captions below symbols, for letters drawn inside
        /// contacts and coils, and for the header chip.
        /// </summary>
        private static readonly StringFormat Center = new StringFormat
        {
            Alignment = StringAlignment.Center,
            LineAlignment = StringAlignment.Center
        };
        /// <summary>
        /// Same centring as Center, but the text is kept on one line and trimmed with an ellipsis,
        /// so long addresses and expressions stay inside their fixed-width rectangles.
        /// </summary>
        private static readonly StringFormat AddrFmt = new StringFormat
        {
            Alignment = StringAlignment.Center,
            LineAlignment = StringAlignment.Center,
            FormatFlags = StringFormatFlags.NoWrap,
            Trimming = StringTrimming.EllipsisCharacter
        };

        /// <summary>
        /// The document being edited. SetProject and ApplySnapshot replace the whole instance,
        /// while every editing command mutates it in place.
        /// </summary>
        private LsProject _project;
        /// <summary>
        /// Last watch list passed to SetExternalVars. It seeds the address dialog and the
        /// quick-pick submenu of the context menu.
        /// </summary>
        private List<WatchItem> _watchItems = new List<WatchItem>();
        /// <summary>
        /// LogicVar view of the watch list. It drives auto-binding, caption lookup, forced writes,
        /// the free-bit search and structured-text export.
        /// </summary>
        private List<LogicVar> _external = new List<LogicVar>();
        private PlcRuntime _runtime;
        /// <summary>
        /// Live values keyed by flow-key strings. On counts a key as powered only when monitoring
        /// is on and the value is nonzero.
        /// </summary>
        private Dictionary<string, double> _probes = new Dictionary<string, double>();
        private bool _monitoring;
        private bool _running;
        /// <summary>
        /// Filled by UpdateLive from the runtime and shown in the status label.
        /// </summary>
        private long _scanCount;
        /// <summary>
        /// Text of the last Toast, shown in the right-hand status label.
        /// </summary>
        private string _message = ModbusStudioText.T(0x65F8);

        /// <summary>
        /// Single-selection indices, where -1 means none. _selNode indexes the rung's Nodes() list,
        /// _selB is the branch inside a stage node, and _selSpan/_selSpanItem select a span item
        /// instead. When _selSpan is 0 or more, CurrentTarget ignores the node fields.
        /// </summary>
        private int _selR = -1;
        private int _selB = -1;
        private int _selNode = -1;
        private int _selSpan = -1;
        private int _selSpanItem = -1;
        /// <summary>
        /// Set only by a click on the left rail band or on a folded header. While set,
        /// DeleteSelection removes the whole rung.
        /// </summary>
        private bool _selWholeRung;
        /// <summary>
        /// Indices of collapsed rungs. The set is keyed by position, which is why AfterEdit empties
        /// it: inserts, deletes and moves would shift it onto the wrong rungs.
        /// </summary>
        private readonly HashSet<int> _folded = new HashSet<int>();
        /// <summary>
        /// Cells gathered by shift-click; AddSpanBranch turns two or more of them into a span.
        /// </summary>
        private readonly List<CellRef> _multiSel = new List<CellRef>();
        /// <summary>
        /// Undo and redo stacks of whole-project JSON snapshots, with the newest entry last.
        /// AfterEdit caps _undo at 50 entries.
        /// </summary>
        private readonly List<string> _undo = new List<string>();
        private readonly List<string> _redo = new List<string>();
        /// <summary>
        /// JSON of the project as last recorded. It is the text pushed onto a stack when the next
        /// change happens, and the baseline AfterEdit compares against.
        /// </summary>
        private string _lastJson = "";

        /// <summary>
        /// Designer-built controls. InitializeComponent creates and places them, ApplyIcons may
        /// replace the button images, and BindEvents wires the clicks.
        /// </summary>
        private IContainer components;
        private ContextMenuStrip _cellMenu;
        private Panel _top;
        private Panel _sepTop1;
        private Panel _sepTop2;
        private Panel _sepBot1;
        private Panel _status;
        private Panel _work;
        private Panel _editor;
        private Panel _canvasHost;
        private Panel _canvas;
        private ToolTip _tips;
        private Button _btnNO;
        private Button _btnNC;
        private Button _btnRTrig;
        private Button _btnFTrig;
        private Button _btnWIRE;
        private Button _btnCmpGt;
        private Button _btnCmpEq;
        private Button _btnCOIL;
        private Button _btnSET;
        private Button _btnRST;
        private Button _btnTON;
        private Button _btnTOF;
        private Button _btnCTU;
        private Button _btnMOVE;
        private Button _btnADD;
        private Button _btnAddRung;
        private Button _btnAddStage;
        private Button _btnAddBranch;
        private Button _btnDelBranch;
        private Button _btnDelRung;
        private Button _btnUp;
        private Button _btnDown;
        private Button _btnDelete;
        private Label _lblStatus;
        private Label _lblMsg;

        /// <summary>
        /// Half the horizontal room an output node takes in layout: 54 for math blocks, 42 for
        /// other box blocks and 26 otherwise. IsMath is tested first. RungBoxes doubles the value,
        /// so a math block is 108 px wide, the same as a stage box.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int OutWireHalf(string t)
        {
            if (LsTypes.IsMath(t)) return 54;
            return LsTypes.IsBox(t) ? 42 : 26;
        }

        /// <summary>
        /// Half-width of the click and highlight area of an output. It is 4 to 6 px wider than the
        /// OutWireHalf value for the same type (58/54, 48/42, 32/26), so the target reaches
        /// slightly into the wires on either side.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int OutHitHalf(string t)
        {
            if (LsTypes.IsMath(t)) return 58;
            return LsTypes.IsBox(t) ? 48 : 32;
        }

        /// <summary>
        /// Builds a string identity for a cell so ApplySelection can find duplicates in _multiSel
        /// with an ordinal compare. Span cells are keyed by rung, span and item; other cells by
        /// rung, node and branch. A null ref gives an empty key.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string SelKey(CellRef c)
        {
            if (c == null) return "";
            return c.Span >= 0
                ? c.R + ModbusStudioText.T(0x871E) + c.Span + ModbusStudioText.T(0x4DA) + c.SpanItem
                : c.R + ModbusStudioText.T(0x4DA) + c.Node + ModbusStudioText.T(0x4DA) + c.B;
        }

        /// <summary>
        /// Copies the coordinates and the WholeRung flag, but not Rect, so the list keeps its own
        /// instance instead of the object HitAt returned.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static CellRef CloneRef(CellRef c)
        {
            return new CellRef
            {
                R = c.R,
                Node = c.Node,
                B = c.B,
                Span = c.Span,
                SpanItem = c.SpanItem,
                WholeRung = c.WholeRung
            };
        }

        /// <summary>
        /// Snapshot of the single selection as a CellRef. WholeRung and Rect stay at their
        /// defaults.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private CellRef CurrentRef()
        {
            return new CellRef { R = _selR, Node = _selNode, B = _selB, Span = _selSpan, SpanItem = _selSpanItem };
        }

        /// <summary>
        /// Resets every index to -1 and empties the multi-selection. Callers still have to update
        /// the status and repaint themselves.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ClearSelection()
        {
            _selR = _selB = _selNode = -1;
            _selSpan = _selSpanItem = -1;
            _selWholeRung = false;
            _multiSel.Clear();
        }

        /// <summary>
        /// Copies the five indices only. _selWholeRung is left for the caller to set.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SetSelection(CellRef c)
        {
            _selR = c.R;
            _selNode = c.Node;
            _selB = c.B;
            _selSpan = c.Span;
            _selSpanItem = c.SpanItem;
        }

        /// <summary>
        /// A plain click replaces the selection and drops the shift list. A shift-click toggles the
        /// hit in _multiSel. Example: with stage cell A selected, shift-clicking B gives [A, B];
        /// shift-clicking B again gives [A]. The single selection always moves to the hit, even
        /// when the hit was just removed from the list.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ApplySelection(CellRef hit, bool shift)
        {
            _selWholeRung = false;
            if (!shift)
            {
                _multiSel.Clear();
                SetSelection(hit);
                return;
            }

            // Seeds the list with the existing single selection, but only when it names a node or
            // a span item. That way the first shift-click already holds two cells.
            if (_multiSel.Count == 0 && _selR >= 0 && (_selNode >= 0 || _selSpan >= 0))
                _multiSel.Add(CurrentRef());

            string key = SelKey(hit);
            int found = _multiSel.FindIndex(c => string.Equals(SelKey(c), key, StringComparison.Ordinal));
            if (found >= 0)
                _multiSel.RemoveAt(found);
            else
                _multiSel.Add(CloneRef(hit));
            SetSelection(hit);
        }

        /// <summary>
        /// Raised after every AfterEdit and after undo/redo through RefreshAll(true). SetProject,
        /// RefreshGrid and the constructor refresh without raising it.
        /// </summary>
        public event Action Changed;

        /// <summary>
        /// The blank project is created before InitializeComponent. Canvas handlers are attached
        /// afterwards because _canvas only exists once InitializeComponent has run. _lastJson is
        /// seeded so the first edit has a baseline to push onto the undo stack.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public LadderEditorControl()
        {
            _project = LsProject.CreateBlank();
            InitializeComponent();
            ApplyIcons();
            SetStyle(ControlStyles.Selectable, true);
            Ui.EnableDoubleBuffer(this, true);
            Ui.EnableDoubleBuffer(_canvas, true);
            _canvas.Paint += Canvas_Paint;
            _canvas.MouseDown += Canvas_MouseDown;
            _canvas.MouseDoubleClick += Canvas_MouseDoubleClick;
            BindEvents();
            _lastJson = _project.ToJson();
            RefreshAll(false);
        }

        /// <summary>
        /// Process-wide bitmap cache shared by all editor instances and keyed by ordinal string.
        /// Bitmaps are never removed from it.
        /// </summary>
        private static readonly Dictionary<string, Bitmap> IconCache =
            new Dictionary<string, Bitmap>(StringComparer.Ordinal);

        /// <summary>
        /// Creates a bitmap at most once per key. The factory runs inside the lock, so two threads
        /// cannot both build the same key.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static Bitmap IconOf(string key, Func<Bitmap> make)
        {
            Bitmap b;
            lock (IconCache)
            {
                if (!IconCache.TryGetValue(key, out b))
                {
                    b = make();
                    IconCache[key] = b;
                }
            }
            return b;
        }

        /// <summary>
        /// Clears the caption and assigns the image only when the button has none, so an image
        /// already loaded from resources is kept.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void SetIcon(Button b, Bitmap img)
        {
            if (b == null || img == null)
                return;
            b.Text = "";
            if (b.Image == null)
                b.Image = img;
            b.ImageAlign = ContentAlignment.MiddleCenter;
            b.TextAlign = ContentAlignment.MiddleCenter;
        }

        /// <summary>
        /// InitializeComponent loads button images from the resource file. When _btnNO got one
        /// there, this whole method is skipped and every button keeps its resource image; otherwise
        /// each button gets a generated icon from the cache.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ApplyIcons()
        {
            if (_btnNO != null && _btnNO.Image != null)
                return;

            SetIcon(_btnNO, IconOf(ModbusStudioText.T(0x21BE), LadderIcons.ContactNo));
            SetIcon(_btnNC, IconOf(ModbusStudioText.T(0x21C6), LadderIcons.ContactNc));
            SetIcon(_btnRTrig, IconOf(ModbusStudioText.T(0x2404), LadderIcons.ContactRTrig));
            SetIcon(_btnFTrig, IconOf(ModbusStudioText.T(0x6AD6), LadderIcons.ContactFTrig));
            SetIcon(_btnWIRE, IconOf(ModbusStudioText.T(0x21CE), LadderIcons.Wire));
            // Compare icons use lambdas so the operator text reaches LadderIcons.Compare. Each
            // operator has its own cache key.
            SetIcon(_btnCmpGt, IconOf(ModbusStudioText.T(0x872C), () => LadderIcons.Compare(ModbusStudioText.T(0xB7A))));
            SetIcon(_btnCmpEq, IconOf(ModbusStudioText.T(0x8738), () => LadderIcons.Compare(ModbusStudioText.T(0xB74))));
            SetIcon(_btnCOIL, IconOf(ModbusStudioText.T(0x21DA), LadderIcons.Coil));
            SetIcon(_btnSET, IconOf(ModbusStudioText.T(0x21FC), LadderIcons.CoilSet));
            SetIcon(_btnRST, IconOf(ModbusStudioText.T(0x2206), LadderIcons.CoilRst));
            SetIcon(_btnTON, IconOf(ModbusStudioText.T(0x812), () => LadderIcons.Box(ModbusStudioText.T(0x812))));
            SetIcon(_btnTOF, IconOf(ModbusStudioText.T(0x81C), () => LadderIcons.Box(ModbusStudioText.T(0x81C))));
            SetIcon(_btnCTU, IconOf(ModbusStudioText.T(0x826), () => LadderIcons.Box(ModbusStudioText.T(0x826))));
            SetIcon(_btnMOVE, IconOf(ModbusStudioText.T(0x21E6), LadderIcons.BoxArrow));
            SetIcon(_btnADD, IconOf(ModbusStudioText.T(0x2210), LadderIcons.BoxPlus));
            SetIcon(_btnAddRung, IconOf(ModbusStudioText.T(0x8744), LadderIcons.AddRung));
            SetIcon(_btnAddStage, IconOf(ModbusStudioText.T(0x8756), LadderIcons.ExtendRight));
            SetIcon(_btnAddBranch, IconOf(ModbusStudioText.T(0x876A), LadderIcons.BranchOpen));
            SetIcon(_btnDelBranch, IconOf(ModbusStudioText.T(0x8778), LadderIcons.DelRow));
            SetIcon(_btnDelRung, IconOf(ModbusStudioText.T(0x8786), LadderIcons.DeleteRung));
            SetIcon(_btnUp, IconOf(ModbusStudioText.T(0x8798), LadderIcons.MoveUp));
            SetIcon(_btnDown, IconOf(ModbusStudioText.T(0x87A0), LadderIcons.MoveDown));
            SetIcon(_btnDelete, IconOf(ModbusStudioText.T(0x87AC), LadderIcons.DeleteItem));
        }

        /// <summary>
        /// Returns the live instance, not a copy. Changes made through it bypass AfterEdit and undo
        /// until RefreshGrid or SetProject is called.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public LsProject GetProject()
        {
            return _project;
        }

        /// <summary>
        /// A null argument becomes a blank project. Selection and both history stacks are reset, so
        /// undo cannot step back into a previous project. Changed is not raised.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetProject(LsProject project)
        {
            _project = project ?? LsProject.CreateBlank();
            _project.Normalize();
            ClearSelection();
            _undo.Clear();
            _redo.Clear();
            _lastJson = _project.ToJson();
            RefreshAll(false);
        }

        /// <summary>
        /// Re-baselines _lastJson to the current project without pushing an undo entry. Changes
        /// made to the project from outside are thereby taken as the new starting point, and the
        /// view is resized and repainted.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RefreshGrid()
        {
            _lastJson = _project.ToJson();
            UpdateCanvasSize();
            _canvas.Invalidate();
            UpdateStatus();
        }

        /// <summary>
        /// Replaces the watch list and rebuilds the LogicVar list. When the project reports
        /// NeedAutoBind, AutoBind tries to map its addresses onto the new variables. Only a bind
        /// count above zero goes through AfterEdit, which records undo and raises Changed.
        /// Otherwise a repaint is enough, because captions read _external.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetExternalVars(List<WatchItem> items)
        {
            _watchItems = items ?? new List<WatchItem>();
            _external = ExternalVars.FromWatchItems(_watchItems);
            bool changed = false;
            if (_project.NeedAutoBind)
            {
                int bound = _project.AutoBind(_external);
                if (bound > 0)
                {
                    changed = true;
                    Toast(ModbusStudioText.T(0x87BC) + bound + ModbusStudioText.T(0x87CA));
                }
            }
            if (changed)
                AfterEdit();
            else
                _canvas.Invalidate();
        }

        /// <summary>
        /// Null becomes an empty map. Only a repaint follows, since power colours are read from
        /// _probes while painting.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetProbes(Dictionary<string, double> probes)
        {
            _probes = probes ?? new Dictionary<string, double>();
            _canvas.Invalidate();
        }

        /// <summary>
        /// Turning monitoring off also drops the probe values. On already returns false without
        /// _monitoring, and the rails switch to their unpowered colour too.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetMonitoring(bool on)
        {
            _monitoring = on;
            if (!on)
                _probes = new Dictionary<string, double>();
            _canvas.Invalidate();
        }

        /// <summary>
        /// A null runtime is allowed. UpdateLive and ForceBit both check for it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetRuntime(PlcRuntime runtime)
        {
            _runtime = runtime;
        }

        /// <summary>
        /// Pulls only the running flag and scan count from the runtime, discarding the other two
        /// outputs, then refreshes the status and canvas. It returns at once on a disposed control
        /// so no disposed label or canvas is touched.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateLive()
        {
            if (IsDisposed)
                return;
            if (_runtime != null)
            {
                _runtime.GetStatus(out _running, out _scanCount, out _, out _);
            }

            UpdateStatus();
            _canvas.Invalidate();
        }

        /// <summary>
        /// Selects node 0, branch 0 of the rung, then scrolls so the rung body sits 40 px below the
        /// top edge, which keeps its 28 px header in view. Example: a first rung whose body starts
        /// at Y 36 gives max(0, -4) = 0. An out-of-range index is ignored.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GotoRung(int rungIdx)
        {
            if (_project == null || rungIdx < 0 || rungIdx >= _project.Rungs.Count)
                return;
            ClearSelection();
            _selR = rungIdx;
            _selNode = 0;
            _selB = 0;
            // The layout supplies the rung's Y. UpdateCanvasSize runs before scrolling so the
            // canvas is already tall enough for that position.
            LayoutInfo info = BuildLayout();
            UpdateCanvasSize();
            if (rungIdx < info.Rungs.Count && _canvasHost != null)
            {
                RungLayout rl = info.Rungs[rungIdx];
                int top = Math.Max(0, rl.Y - 40);
                _canvasHost.AutoScrollPosition = new Point(0, top);
            }
            _canvas.Invalidate();
            Toast(ModbusStudioText.T(0x87EA) + (rungIdx + 1) + ModbusStudioText.T(0x87FA));
        }

        /// <summary>
        /// Element buttons go through BindTool into ChangeType. Structure buttons call their
        /// commands directly.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void BindEvents()
        {
            BindTool(_btnNO, ModbusStudioText.T(0x21BE));
            BindTool(_btnNC, ModbusStudioText.T(0x21C6));
            BindTool(_btnRTrig, ModbusStudioText.T(0x830));
            BindTool(_btnFTrig, ModbusStudioText.T(0x840));
            BindTool(_btnWIRE, ModbusStudioText.T(0x21CE));
            // Both compare buttons pass the same type key and differ only in the operator handed
            // to ChangeType.
            BindTool(_btnCmpGt, ModbusStudioText.T(0x21F2), ModbusStudioText.T(0xB7A));
            BindTool(_btnCmpEq, ModbusStudioText.T(0x21F2), ModbusStudioText.T(0xB74));
            BindTool(_btnCOIL, ModbusStudioText.T(0x21DA));
            BindTool(_btnSET, ModbusStudioText.T(0x21FC));
            BindTool(_btnRST, ModbusStudioText.T(0x2206));
            BindTool(_btnTON, ModbusStudioText.T(0x812));
            BindTool(_btnTOF, ModbusStudioText.T(0x81C));
            BindTool(_btnCTU, ModbusStudioText.T(0x826));
            BindTool(_btnMOVE, ModbusStudioText.T(0x21E6));
            BindTool(_btnADD, ModbusStudioText.T(0x2210));
            _btnAddRung.Click += delegate { AddRung(); };
            _btnAddStage.Click += delegate { AddStage(); };
            _btnAddBranch.Click += delegate { AddBranch(); };
            _btnDelBranch.Click += delegate { RemoveBranch(); };
            _btnDelRung.Click += delegate { DeleteRung(); };
            _btnUp.Click += delegate { MoveRung(-1); };
            _btnDown.Click += delegate { MoveRung(1); };
            _btnDelete.Click += delegate { DeleteSelection(); };
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void BindTool(Button b, string type)
        {
            BindTool(b, type, null);
        }

        /// <summary>
        /// The closure captures type and op for this button. With no rung selected it only shows a
        /// hint. Otherwise it calls ChangeType without replace, so box types insert a new node
        /// instead of retyping the selection.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void BindTool(Button b, string type, string op)
        {
            b.Click += (s, e) =>
            {
                if (_selR < 0)
                {
                    Toast(ModbusStudioText.T(0xFF0C));
                    return;
                }
                ChangeType(type, op);
            };
        }

        /// <summary>
        /// Returns null when _selR is out of range, including -1.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private LsRung SelRung()
        {
            if (_selR < 0 || _selR >= _project.Rungs.Count)
                return null;
            return _project.Rungs[_selR];
        }

        /// <summary>
        /// Nodes() is the rung's ordered list of stage and output nodes; _selNode indexes into it,
        /// and an index past its end gives null.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private LsNode SelNode()
        {
            LsRung r = SelRung();
            if (r == null || _selNode < 0)
                return null;
            List<LsNode> n = r.Nodes();
            return _selNode < n.Count ? n[_selNode] : null;
        }

        /// <summary>
        /// Non-null only when the selected node is a stage.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private LsStage SelStage()
        {
            LsNode n = SelNode();
            return n != null && n.IsStage ? n.Stage : null;
        }

        /// <summary>
        /// Non-null only when the selected node is an output.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private LsOutput SelOutput()
        {
            LsNode n = SelNode();
            return n != null && !n.IsStage ? n.Output : null;
        }

        /// <summary>
        /// Span selection is resolved first; otherwise the node selection is used. For a stage,
        /// _selB picks the branch item; an output is returned whatever _selB holds. Every
        /// out-of-range index gives null, which callers read as nothing to act on.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private object CurrentTarget()
        {
            if (_selSpan >= 0)
            {
                if (_selR < 0 || _selR >= _project.Rungs.Count)
                    return null;
                LsRung r = _project.Rungs[_selR];
                if (r.Spans == null || _selSpan >= r.Spans.Count)
                    return null;
                LsSpan sp = r.Spans[_selSpan];
                return sp != null && sp.Items != null && _selSpanItem >= 0 && _selSpanItem < sp.Items.Count
                    ? (object)sp.Items[_selSpanItem]
                    : null;
            }

            LsNode n = SelNode();
            if (n == null)
                return null;
            if (n.IsStage)
            {
                LsStage st = n.Stage;
                return _selB >= 0 && _selB < st.Items.Count ? (object)st.Items[_selB] : null;
            }
            return n.Output;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ChangeType(string t)
        {
            ChangeType(t, null, false);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ChangeType(string t, string op)
        {
            ChangeType(t, op, false);
        }

        /// <summary>
        /// Chooses among five outcomes, in this order. A span item accepts only item types and is
        /// retyped in place. A box type (unless replace is set) is inserted as a new output after
        /// the selected node. An output type picked on an input item retypes the rung's main
        /// output. An item type picked on an output retypes item 0 of stage 0. Anything else
        /// retypes the target in place. _selR needs no range check here because a non-null target
        /// already implies a valid rung.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ChangeType(string t, string op, bool replace)
        {
            object target = CurrentTarget();
            if (target == null)
            {
                Toast(ModbusStudioText.T(0x881A));
                return;
            }

            if (_selSpan >= 0)
            {
                LsItem span = target as LsItem;
                if (span == null)
                {
                    Toast(ModbusStudioText.T(0x881A));
                    return;
                }
                if (!LsTypes.IsItem(t))
                {
                    Toast(ModbusStudioText.T(0x882A));
                    return;
                }

                SetItemType(span, t, op);
                AfterEdit();
                Toast(ModbusStudioText.T(0x884A) + LsTypes.Name(t));
                return;
            }

            // Toolbar clicks arrive with replace false and reach this insert path. The context
            // menu passes replace true so box types retype the output in place. The selection
            // moves to the inserted output, whose position NodeIndexOfOutput returns.
            if (!replace && LsTypes.IsBox(t) && _selNode >= 0)
            {
                LsRung rr = _project.Rungs[_selR];
                LsOutput ins = NewOutput(t);
                rr.InsertAfterNode(_selNode, ins);
                _selNode = rr.NodeIndexOfOutput(ins);
                _selB = -1;
                AfterEdit();
                Toast(ModbusStudioText.T(0x8862) + LsTypes.Name(t) + ModbusStudioText.T(0x886E) + (_selNode + 1) + ModbusStudioText.T(0x888C));
                return;
            }

            bool onOut = target is LsOutput;
            // An output type chosen while an input item is selected changes rr.Out, the rung's
            // main output, rather than inserting anything, and the selection jumps to that output.
            if (LsTypes.IsOutput(t) && !onOut)
            {
                LsRung rr = _project.Rungs[_selR];
                SetOutputType(rr.Out, t);
                _selNode = rr.NodeIndexOfOutput(rr.Out);
                _selB = -1;
                AfterEdit();
                Toast(ModbusStudioText.T(0x88B4) + LsTypes.Name(t) + (LsTypes.IsMath(t) ? ModbusStudioText.T(0x88C4) : ""));
                return;
            }

            // The reverse case: an item type chosen on an output rewrites the first item of the
            // first stage, and the selection moves there.
            if (LsTypes.IsItem(t) && onOut)
            {
                LsItem newItem = _project.Rungs[_selR].Stages[0].Items[0];
                SetItemType(newItem, t, op);
                _selNode = 0;
                _selB = 0;
                AfterEdit();
                Toast(ModbusStudioText.T(0x88DA) + LsTypes.Name(t) + (LsTypes.IsCompare(t) ? ModbusStudioText.T(0x88EA) : ""));
                return;
            }

            // In-place retype; onOut decides which of the two setters gets the cast target.
            if (onOut)
                SetOutputType((LsOutput)target, t);
            else
                SetItemType((LsItem)target, t, op);
            AfterEdit();
            Toast(ModbusStudioText.T(0x890A) + LsTypes.Name(t));
        }

        /// <summary>
        /// Starts from empty fields so SetOutputType fills in every default for the type.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static LsOutput NewOutput(string t)
        {
            LsOutput o = new LsOutput { T = t, A = "", P = 0, R = "", B = "", C = "" };
            SetOutputType(o, t);
            return o;
        }

        /// <summary>
        /// Retypes an item and repairs its operands. The type bound to _btnWIRE clears both
        /// operands. A compare keeps its operator only if it was already a compare; otherwise it
        /// takes the passed op or a default. Its A is replaced when empty or a constant, and B is
        /// filled when empty. All other types clear B and default A when it is empty or constant,
        /// using a separate default for the type bound to _btnNC.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void SetItemType(LsItem it, string t, string op)
        {
            string old = it.T;
            it.T = t;
            if (t == ModbusStudioText.T(0x21CE))
            {
                it.A = "";
                it.B = "";
            }
            else if (LsTypes.IsCompare(t))
            {
                // Priority for the operator: the explicit op, then the existing Op when the old
                // type was already the compare type, then the default. NormalizeOp puts the result
                // in canonical form.
                it.Op = LsTypes.NormalizeOp(op != null ? op : (old == ModbusStudioText.T(0x21F2) ? it.Op : ModbusStudioText.T(0xB7A)));
                if (string.IsNullOrEmpty(it.A) || LsTypes.IsConst(it.A))
                    it.A = ModbusStudioText.T(0x1644);
                if (string.IsNullOrEmpty(it.B))
                    it.B = ModbusStudioText.T(0x1722);
            }
            else
            {
                it.B = "";
                if (string.IsNullOrEmpty(it.A) || LsTypes.IsConst(it.A))
                    it.A = t == ModbusStudioText.T(0x21C6) ? ModbusStudioText.T(0x164E) : ModbusStudioText.T(0x1644);
            }
        }

        /// <summary>
        /// Keeps the preset only when switching within one family (timer to timer or counter to
        /// counter) with P above 0. Example: a timer with P 500 retyped to another timer keeps 500;
        /// a counter retyped to a timer gets DefaultPreset. Math types default B and default or
        /// clear C; all other types clear B and C. Only counters keep R. An empty A finally gets a
        /// default picked by type group.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void SetOutputType(LsOutput o, string t)
        {
            string old = o.T;
            o.T = t;
            if (LsTypes.IsTimer(t) || LsTypes.IsCounter(t))
            {
                if (!(((LsTypes.IsTimer(old) && LsTypes.IsTimer(t)) || (LsTypes.IsCounter(old) && LsTypes.IsCounter(t))) && o.P > 0))
                    o.P = LsTypes.DefaultPreset(t);
                if (string.IsNullOrEmpty(o.A))
                    o.A = t == ModbusStudioText.T(0x826) ? ModbusStudioText.T(0x8920) : ModbusStudioText.T(0x8916);
            }
            if (LsTypes.IsMath(t))
            {
                if (string.IsNullOrEmpty(o.B))
                    o.B = ModbusStudioText.T(0x1722);
                // The type bound to _btnMOVE uses a single source, so C is cleared; other math
                // types default C when it is empty.
                if (t == ModbusStudioText.T(0x21E6))
                    o.C = "";
                else if (string.IsNullOrEmpty(o.C))
                    o.C = t == ModbusStudioText.T(0x222E) ? ModbusStudioText.T(0x896) : ModbusStudioText.T(0x40C);
            }
            else
            {
                o.B = "";
                o.C = "";
            }
            if (!LsTypes.IsCounter(t))
                o.R = "";
            if (string.IsNullOrEmpty(o.A))
            {
                if (t == ModbusStudioText.T(0x21FC) || t == ModbusStudioText.T(0x2206))
                    o.A = ModbusStudioText.T(0x167E);
                else if (LsTypes.IsMath(t))
                    o.A = ModbusStudioText.T(0x16AA);
                else
                    o.A = ModbusStudioText.T(0x1662);
            }
        }

        /// <summary>
        /// Handled in this order: whole rung, span item, output node, stage branch. Each path that
        /// changes the project clears the selection or moves it to a valid spot, and all but the
        /// whole-rung path commit through AfterEdit (DeleteRung does its own). Stale indices only
        /// clear the selection.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void DeleteSelection()
        {
            if (_selWholeRung)
            {
                DeleteRung();
                return;
            }
            if (_selSpan >= 0)
            {
                if (_selR < 0 || _selR >= _project.Rungs.Count)
                {
                    ClearSelection();
                    return;
                }
                LsRung r = _project.Rungs[_selR];
                if (r.Spans == null || _selSpan >= r.Spans.Count)
                {
                    ClearSelection();
                    return;
                }
                LsSpan sp = r.Spans[_selSpan];
                if (sp == null || sp.Items == null || sp.Items.Count == 0)
                {
                    ClearSelection();
                    return;
                }
                // Deleting the last item of a span removes the span itself; otherwise the item
                // index is clamped into range before removal.
                bool whole = sp.Items.Count <= 1;
                if (whole)
                    r.Spans.RemoveAt(_selSpan);
                else
                    sp.Items.RemoveAt(Math.Max(0, Math.Min(_selSpanItem, sp.Items.Count - 1)));
                ClearSelection();
                AfterEdit();
                Toast(whole ? ModbusStudioText.T(0x8944) : ModbusStudioText.T(0x892A));
                return;
            }

            LsNode n = SelNode();
            if (n == null)
            {
                Toast(ModbusStudioText.T(0x895E));
                return;
            }
            LsRung rungRef = _project.Rungs[_selR];

            if (!n.IsStage)
            {
                // RemoveNode reports whether the output could be removed. A refusal only shows a
                // toast and leaves the selection unchanged.
                if (rungRef.RemoveNode(_selNode))
                {
                    _selNode = -1;
                    _selB = -1;
                    AfterEdit();
                    Toast(ModbusStudioText.T(0x8972));
                }
                else Toast(ModbusStudioText.T(0x8984));
                return;
            }

            LsStage stg = n.Stage;
            if (_selB < 0 || _selB >= stg.Items.Count)
            {
                Toast(ModbusStudioText.T(0x895E));
                return;
            }
            stg.Items.RemoveAt(_selB);
            // An emptied stage is dropped when the rung has others. In a one-stage rung a fresh
            // item is added instead, so the rung keeps at least one stage.
            if (stg.Items.Count == 0)
            {
                if (rungRef.Stages.Count > 1)
                    rungRef.RemoveStage(n.StageIndex);
                else
                    stg.Items.Add(LsItem.Wire());
            }
            // Kind is recomputed from the item count, so a stage left with one item gets the same
            // key RemoveBranch sets.
            stg.Kind = stg.Items.Count > 1 ? ModbusStudioText.T(0x2378) : ModbusStudioText.T(0x2368);
            // Final guard so a rung never ends up with zero stages.
            if (rungRef.Stages.Count == 0)
                rungRef.AddStage(LsStage.Single(LsItem.Wire()));
            ClearSelection();
            AfterEdit();
            Toast(ModbusStudioText.T(0x89AC));
        }

        /// <summary>
        /// Returns false only when fewer than two cells are shift-selected, letting AddBranch fall
        /// back to a plain parallel branch. Every other outcome returns true, including the
        /// rejection toasts. All cells must lie in one rung, must not be span items, and must be
        /// stage branches (B of 0 or more). Their distinct stage indices are sorted, and at least
        /// two are needed.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool AddSpanBranch()
        {
            if (_multiSel.Count < 2)
                return false;
            int rung = _multiSel[0].R;
            foreach (CellRef c in _multiSel)
            {
                if (c.R != rung)
                {
                    Toast(ModbusStudioText.T(0x89BA));
                    return true;
                }
                if (c.Span >= 0)
                {
                    Toast(ModbusStudioText.T(0x89EE));
                    return true;
                }
                if (c.B < 0)
                {
                    Toast(ModbusStudioText.T(0x8A1C));
                    return true;
                }
            }
            if (rung < 0 || rung >= _project.Rungs.Count)
            {
                ClearSelection();
                return true;
            }
            LsRung r = _project.Rungs[rung];
            List<LsNode> nodes = r.Nodes();
            var stages = new List<int>();
            foreach (CellRef c in _multiSel)
            {
                if (c.Node < 0 || c.Node >= nodes.Count || !nodes[c.Node].IsStage)
                {
                    Toast(ModbusStudioText.T(0x8A1C));
                    return true;
                }
                int si = nodes[c.Node].StageIndex;
                if (!stages.Contains(si))
                    stages.Add(si);
            }
            stages.Sort();
            if (stages.Count < 2)
            {
                Toast(ModbusStudioText.T(0x8A4C));
                return true;
            }
            // The span covers the whole range from the lowest to the highest selected stage.
            // Example: cells in stages 3 and 1 give stages [1, 3], so stage 2 is spanned as well.
            // The new span holds one contact on the next free bit, and the selection moves to it.
            int from = stages[0];
            int to = stages[stages.Count - 1];
            if (r.Spans == null)
                r.Spans = new List<LsSpan>();
            r.Spans.Add(LsSpan.Make(from, to, LsItem.No(NextFreeBool())));
            _multiSel.Clear();
            _selR = rung;
            _selNode = -1;
            _selB = -1;
            _selSpan = r.Spans.Count - 1;
            _selSpanItem = 0;
            _selWholeRung = false;
            AfterEdit();
            Toast(ModbusStudioText.T(0x8A94) + (rung + 1) + ModbusStudioText.T(0x8AB2) + (from + 1) + ModbusStudioText.T(0x8ABC) + (to + 1) + ModbusStudioText.T(0x8AC2));
            return true;
        }

        /// <summary>
        /// Removes the selected span with all its items, whatever their count; stale indices make
        /// it a no-op.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void DeleteSpan()
        {
            if (_selSpan < 0 || _selR < 0 || _selR >= _project.Rungs.Count)
                return;
            LsRung r = _project.Rungs[_selR];
            if (r.Spans == null || _selSpan >= r.Spans.Count)
                return;
            r.Spans.RemoveAt(_selSpan);
            ClearSelection();
            AfterEdit();
            Toast(ModbusStudioText.T(0x8944));
        }

        /// <summary>
        /// A multi-selection is tried first as a span. Otherwise a contact on the next free bit is
        /// appended to the selected stage, the stage is marked parallel, and the new branch is
        /// selected.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void AddBranch()
        {
            if (_multiSel.Count >= 2 && AddSpanBranch())
                return;
            LsStage stg = SelStage();
            if (stg == null)
            {
                Toast(ModbusStudioText.T(0x8AFE));
                return;
            }
            stg.Items.Add(LsItem.No(NextFreeBool()));
            stg.Kind = ModbusStudioText.T(0x2378);
            _selB = stg.Items.Count - 1;
            AfterEdit();
            Toast(ModbusStudioText.T(0x8B1E));
        }

        /// <summary>
        /// Collects every address used in the selected rung (stage items, outputs and span items),
        /// both as text and as parsed address keys, then returns the first Bool external variable
        /// whose name, address text or key is unused. All comparisons ignore case. Only the
        /// selected rung is scanned, so a variable used in another rung can be returned. With no
        /// free variable, a fixed default name is returned.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private string NextFreeBool()
        {
            var usedText = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var usedKey = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Action<string> addUsed = delegate (string a)
            {
                if (string.IsNullOrEmpty(a))
                    return;
                usedText.Add(a);
                MbAddress pa;
                string _;
                if (MbAddress.TryParse(a, out pa, out _) && pa != null)
                    usedKey.Add(LogicTypes.Key(pa));
            };

            if (_selR >= 0 && _selR < _project.Rungs.Count)
            {
                LsRung r = _project.Rungs[_selR];
                foreach (LsStage g in r.Stages)
                    foreach (LsItem it in g.Items)
                        if (it != null)
                            addUsed(it.A);
                foreach (LsOutput o in r.Outputs())
                    if (o != null)
                        addUsed(o.A);
                if (r.Spans != null)
                    foreach (LsSpan sp in r.Spans)
                        if (sp != null && sp.Items != null)
                            foreach (LsItem it in sp.Items)
                                if (it != null)
                                    addUsed(it.A);
            }
            if (_external != null)
            {
                foreach (LogicVar v in _external)
                {
                    if (v == null || string.IsNullOrEmpty(v.Name) || v.Type != LogicVarType.Bool)
                        continue;
                    if (usedText.Contains(v.Name))
                        continue;
                    if (!string.IsNullOrEmpty(v.AddressText) && usedText.Contains(v.AddressText))
                        continue;
                    if (!string.IsNullOrEmpty(v.Key) && usedKey.Contains(v.Key))
                        continue;
                    return v.Name;
                }
            }
            return ModbusStudioText.T(0x1644);
        }

        /// <summary>
        /// Keeps only the first item of a parallel stage and drops the rest; a stage that is not
        /// parallel only gets a toast.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RemoveBranch()
        {
            LsStage stg = SelStage();
            if (stg == null)
            {
                Toast(ModbusStudioText.T(0x8B50));
                return;
            }
            if (!stg.IsParallel)
            {
                Toast(ModbusStudioText.T(0x8B6A));
                return;
            }
            LsItem keep = stg.Items[0];
            stg.Items.Clear();
            stg.Items.Add(keep);
            stg.Kind = ModbusStudioText.T(0x2368);
            _selB = 0;
            AfterEdit();
            Toast(ModbusStudioText.T(0x8B7C));
        }

        /// <summary>
        /// An invalid selection targets the last rung. On the untouched blank project, the
        /// placeholder item of stage 0 is replaced instead of a stage being added, so the first
        /// click gives one contact rather than a placeholder plus a contact. Otherwise a
        /// single-contact stage is appended, and NodeIndexOfStage converts its stage index into a
        /// node index, since Nodes() interleaves stages with outputs.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void AddStage()
        {
            if (_selR < 0 || _selR >= _project.Rungs.Count)
                _selR = _project.Rungs.Count - 1;
            LsRung r = _project.Rungs[_selR];
            if (IsBlankProject())
            {
                LsStage first = r.Stages[0];
                first.Items[0] = LsItem.No(NextFreeBool());
                first.Kind = ModbusStudioText.T(0x2368);
                _selNode = 0;
                _selB = 0;
                _selSpan = -1;
                AfterEdit();
                Toast(ModbusStudioText.T(0x8B8A));
                return;
            }
            r.AddStage(LsStage.Single(LsItem.No(NextFreeBool())));
            _selNode = r.NodeIndexOfStage(r.Stages.Count - 1);
            _selB = 0;
            AfterEdit();
            Toast(ModbusStudioText.T(0x8BB4));
        }

        /// <summary>
        /// Appends a rung at the end with one contact stage and a main output of the type bound to
        /// _btnCOIL. The 1000 is passed through to LsOutput.Make. The new rung is selected.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void AddRung()
        {
            _project.Rungs.Add(LsRung.Make(LsOutput.Make(ModbusStudioText.T(0x21DA), ModbusStudioText.T(0x1662), 1000),
                new[] { LsStage.Single(LsItem.No(ModbusStudioText.T(0x1644))) }));
            _selR = _project.Rungs.Count - 1;
            _selNode = 0;
            _selB = 0;
            AfterEdit();
            Toast(ModbusStudioText.T(0x8BC6));
        }

        /// <summary>
        /// With nothing selected, the last rung is the one deleted. The only remaining rung is
        /// never removed; the user just gets a toast.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void DeleteRung()
        {
            if (_selR < 0 || _selR >= _project.Rungs.Count)
                _selR = _project.Rungs.Count - 1;
            if (_project.Rungs.Count == 1)
            {
                Toast(ModbusStudioText.T(0x8BD4));
                return;
            }
            _project.Rungs.RemoveAt(_selR);
            ClearSelection();
            AfterEdit();
            Toast(ModbusStudioText.T(0x8BE8));
        }

        /// <summary>
        /// Swaps the selected rung with its neighbour (d of -1 moves it up, +1 down), and the
        /// selection follows it. Moving past either end only gives a toast.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void MoveRung(int d)
        {
            int n = _project.Rungs.Count;
            if (_selR < 0 || _selR + d < 0 || _selR + d >= n)
            {
                Toast(ModbusStudioText.T(0x8BF6));
                return;
            }
            LsRung tmp = _project.Rungs[_selR];
            _project.Rungs[_selR] = _project.Rungs[_selR + d];
            _project.Rungs[_selR + d] = tmp;
            _selR += d;
            AfterEdit();
            Toast(ModbusStudioText.T(0x8C02));
        }

        /// <summary>
        /// Opens the address dialog for the selected item or output, seeded with its current
        /// address.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void PickAddress()
        {
            if (CurrentTarget() == null)
            {
                Toast(ModbusStudioText.T(0x8C10));
                return;
            }
            PickInto(CurrentAddress(), ModbusStudioText.T(0x8C2A), SetCurrentAddress);
        }

        /// <summary>
        /// Shared modal picker, parented to the containing form. The value is applied and committed
        /// through AfterEdit only on OK with a non-empty selection; cancel changes nothing.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void PickInto(string current, string title, Action<string> apply)
        {
            using (LadderAddressDialog dlg = new LadderAddressDialog())
            {
                dlg.Init(_watchItems, current);
                if (dlg.ShowDialog(FindForm()) != DialogResult.OK)
                    return;
                if (string.IsNullOrEmpty(dlg.SelectedName))
                    return;

                apply(dlg.SelectedName);
                AfterEdit();
                Toast(title + ModbusStudioText.T(0x2888) + dlg.SelectedName + ModbusStudioText.T(0x8C0));
            }
        }

        /// <summary>
        /// Address (A) of the selected item or output, or empty when nothing is selected.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private string CurrentAddress()
        {
            object target = CurrentTarget();
            LsItem it = target as LsItem;
            if (it != null)
                return it.A;
            LsOutput o = target as LsOutput;
            return o == null ? "" : o.A;
        }

        /// <summary>
        /// Writes A on whichever kind is selected. With no selection it does nothing, and callers
        /// still run AfterEdit.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SetCurrentAddress(string addr)
        {
            object target = CurrentTarget();
            LsItem it = target as LsItem;
            if (it != null)
            {
                it.A = addr;
                return;
            }
            LsOutput o = target as LsOutput;
            if (o != null)
                o.A = addr;
        }

        /// <summary>
        /// Slot 2 reads B. For an output any other slot reads C. Items have only B, so any other
        /// slot returns empty.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private string GetOperand(int slot)
        {
            object target = CurrentTarget();
            LsItem it = target as LsItem;
            if (it != null)
                return slot == 2 ? it.B : "";
            LsOutput o = target as LsOutput;
            if (o == null)
                return "";
            return slot == 2 ? o.B : o.C;
        }

        /// <summary>
        /// Mirrors GetOperand: slot 2 writes B, any other slot writes C on outputs, and a write to
        /// another slot on an item is ignored.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SetOperand(int slot, string value)
        {
            object target = CurrentTarget();
            LsItem it = target as LsItem;
            if (it != null)
            {
                if (slot == 2)
                    it.B = value;
                return;
            }
            LsOutput o = target as LsOutput;
            if (o == null)
                return;
            if (slot == 2)
                o.B = value;
            else
                o.C = value;
        }

        /// <summary>
        /// Builds a submenu with a picker entry and a manual-entry entry for one operand slot,
        /// captured by the delegates. Manual input that is cancelled, empty after trimming or
        /// unchanged leaves the project untouched.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private ToolStripMenuItem OperandMenu(string title, int slot)
        {
            ToolStripMenuItem m = new ToolStripMenuItem(title);
            m.DropDownItems.Add(ModbusStudioText.T(0x8C38), null,
                delegate { PickInto(GetOperand(slot), title + ModbusStudioText.T(0xFE9E), delegate (string v) { SetOperand(slot, v); }); });

            m.DropDownItems.Add(ModbusStudioText.T(0x8C44), null, delegate
            {
                string cur = GetOperand(slot) ?? "";
                string v = AskText(title, ModbusStudioText.T(0xFEA8), cur);
                if (v == null)
                    return;
                v = v.Trim();
                if (v.Length == 0 || v == cur)
                    return;
                SetOperand(slot, v);
                AfterEdit();
                Toast(title + ModbusStudioText.T(0x890A) + v);
            });
            return m;
        }

        /// <summary>
        /// Label for the first operand of the three math types compared here, with a generic label
        /// for any other type.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string FirstOperandName(string t)
        {
            if (t == ModbusStudioText.T(0x221A)) return ModbusStudioText.T(0x2806);
            if (t == ModbusStudioText.T(0x2224)) return ModbusStudioText.T(0x2810);
            if (t == ModbusStudioText.T(0x222E)) return ModbusStudioText.T(0x281A);
            return ModbusStudioText.T(0x8C5C);
        }

        /// <summary>
        /// Label for the second operand, matched type by type with FirstOperandName.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string SecondOperandName(string t)
        {
            if (t == ModbusStudioText.T(0x221A)) return ModbusStudioText.T(0x2830);
            if (t == ModbusStudioText.T(0x2224)) return ModbusStudioText.T(0x2838);
            if (t == ModbusStudioText.T(0x222E)) return ModbusStudioText.T(0x2840);
            return ModbusStudioText.T(0x8C68);
        }

        /// <summary>
        /// AskText already trims its result. Cancel, empty input or an unchanged value ends the
        /// method without an undo entry.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void EditAddressManual()
        {
            if (CurrentTarget() == null)
            {
                Toast(ModbusStudioText.T(0x895E));
                return;
            }
            string cur = CurrentAddress();
            string v = AskText(ModbusStudioText.T(0x8C74), ModbusStudioText.T(0x8C84), cur);
            if (v == null || v.Length == 0 || v == cur)
                return;
            SetCurrentAddress(v);
            AfterEdit();
            Toast(ModbusStudioText.T(0x8CCE) + v + ModbusStudioText.T(0x8CDE));
        }

        /// <summary>
        /// Handles only timers and counters. The valid range is 1 to 9999 for counters and 1 to
        /// 999999 for timers. Example: a counter given 0 or 10000 gets the range toast and keeps
        /// its preset. An unchanged value is not committed.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void EditPreset()
        {
            LsOutput o = CurrentTarget() as LsOutput;
            if (o == null)
                return;
            bool c = LsTypes.IsCounter(o.T);
            if (!c && !LsTypes.IsTimer(o.T))
                return;
            string prompt = c ? ModbusStudioText.T(0x8D06) : o.T + ModbusStudioText.T(0x8CF8);
            string title = c ? ModbusStudioText.T(0x8D46) : ModbusStudioText.T(0x8D1A);
            string v = AskText(prompt, title, o.P.ToString(CultureInfo.InvariantCulture));
            if (v == null)
                return;
            int p;
            int hi = c ? 9999 : 999999;
            if (!int.TryParse(v, out p) || p < 1 || p > hi)
            {
                Toast(ModbusStudioText.T(0x8D70) + hi + ModbusStudioText.T(0x8D84));
                return;
            }
            if (o.P == p)
                return;
            o.P = p;
            AfterEdit();
            Toast(prompt + ModbusStudioText.T(0x890A) + p + (c ? ModbusStudioText.T(0x7C60) : ModbusStudioText.T(0x8072)));
        }

        /// <summary>
        /// Counters only. Trimmed empty input is accepted and clears the reset address, with its
        /// own toast. An unchanged value is ignored.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void EditResetAddr()
        {
            LsOutput o = CurrentTarget() as LsOutput;
            if (o == null || !LsTypes.IsCounter(o.T))
                return;
            string v = AskText(ModbusStudioText.T(0x8D94), ModbusStudioText.T(0x8DA6), o.R ?? "");
            if (v == null)
                return;
            v = v.Trim();
            if (v == (o.R ?? ""))
                return;
            o.R = v;
            AfterEdit();
            Toast(string.IsNullOrEmpty(v) ? ModbusStudioText.T(0x8DF8) : ModbusStudioText.T(0x8DE0) + v);
        }

        /// <summary>
        /// Both sides are normalized before comparing, so picking an operator equivalent to the
        /// current one adds no undo entry.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SetCompareOp(string op)
        {
            LsItem it = CurrentTarget() as LsItem;
            if (it == null || !LsTypes.IsCompare(it.T))
                return;
            op = LsTypes.NormalizeOp(op);
            if (LsTypes.NormalizeOp(it.Op) == op)
                return;
            it.Op = op;
            AfterEdit();
            Toast(ModbusStudioText.T(0x8E10) + op);
        }

        /// <summary>
        /// Constants are refused. The address must resolve strictly to an external variable and a
        /// runtime must be attached. The value goes straight to the runtime as 1 or 0, not into the
        /// project, so there is no undo entry and no Changed event. Exceptions from WriteVar are
        /// caught and shown as a toast.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ForceBit(bool v)
        {
            string addr = CurrentAddress();
            if (LsTypes.TryConst(addr, out _))
            {
                Toast(ModbusStudioText.T(0x8E22));
                return;
            }
            LogicVar hit = ExternalVars.ResolveStrict(_external, addr);
            if (hit == null || _runtime == null)
            {
                Toast(ModbusStudioText.T(0x2888) + addr + ModbusStudioText.T(0x8E44));
                return;
            }
            try
            {
                _runtime.WriteVar(hit, v ? 1 : 0);
                _canvas.Invalidate();
                Toast(ModbusStudioText.T(0x8E8A) + addr + ModbusStudioText.T(0x68E4) + (v ? ModbusStudioText.T(0x40C) : ModbusStudioText.T(0x3EC)));
            }
            catch (Exception ex)
            {
                Toast(ModbusStudioText.T(0x74D8) + ex.Message);
            }
        }

        /// <summary>
        /// Any exception, whether from building the text or from the clipboard, becomes a failure
        /// toast instead of propagating.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void CopySt()
        {
            try
            {
                Clipboard.SetText(_project.BuildSt(_external));
                Toast(ModbusStudioText.T(0x8E96));
            }
            catch
            {
                Toast(ModbusStudioText.T(0x8EAE));
            }
        }

        /// <summary>
        /// Builds a small modal form on the fly. It returns null on cancel and the trimmed text on
        /// OK. AcceptButton and CancelButton map Enter and Escape, and SelectAll makes typing
        /// replace the default.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private string AskText(string title, string prompt, string def)
        {
            using (Form f = new Form())
            {
                f.Text = title;
                f.Font = FUi;
                f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.StartPosition = FormStartPosition.CenterParent;
                f.MinimizeBox = false;
                f.MaximizeBox = false;
                f.ShowInTaskbar = false;
                f.ClientSize = new Size(330, 108);
                Label lb = new Label { Text = prompt };
                lb.SetBounds(12, 12, 306, 20);
                TextBox tb = new TextBox { Text = def ?? "" };
                tb.Font = FLbl;
                tb.SetBounds(12, 38, 306, 24);
                Button ok = new Button { Text = ModbusStudioText.T(0x86AE) };
                ok.DialogResult = DialogResult.OK;
                ok.SetBounds(150, 72, 80, 26);
                Button cancel = new Button { Text = ModbusStudioText.T(0x86CE) };
                cancel.DialogResult = DialogResult.Cancel;
                cancel.SetBounds(238, 72, 80, 26);
                f.Controls.Add(lb);
                f.Controls.Add(tb);
                f.Controls.Add(ok);
                f.Controls.Add(cancel);
                f.AcceptButton = ok;
                f.CancelButton = cancel;
                tb.SelectAll();
                if (f.ShowDialog(FindForm()) != DialogResult.OK)
                    return null;
                return tb.Text.Trim();
            }
        }

        /// <summary>
        /// The left label shows rung count, element count, scan count, run state and a selection
        /// description, chosen in this order: whole rung, multi-selection, span item, single node.
        /// Indices are shown 1-based. Each label is assigned only when its text differs, so
        /// frequent UpdateLive calls cause no needless relabelling.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void UpdateStatus()
        {
            string sel = ModbusStudioText.T(0x8EC2);
            if (_selWholeRung && _selR >= 0 && _selR < _project.Rungs.Count)
                sel = ModbusStudioText.T(0x8ECC) + (_selR + 1) + ModbusStudioText.T(0x8EE2);
            else if (_multiSel.Count > 1)
                sel = ModbusStudioText.T(0x8EFC) + _multiSel.Count + ModbusStudioText.T(0x8F06);
            else if (_selSpan >= 0)
                sel = ModbusStudioText.T(0x8F4C) + (_selR + 1) + ModbusStudioText.T(0x8F58) + (_selSpan + 1)
                      + ModbusStudioText.T(0x8F68) + (_selSpanItem + 1) + ModbusStudioText.T(0x8EE2);
            else
            {
                LsNode n = SelNode();
                if (n != null)
                    sel = ModbusStudioText.T(0x8F4C) + (_selR + 1)
                          + (n.IsStage ? ModbusStudioText.T(0x8F86) + (n.StageIndex + 1) + ModbusStudioText.T(0x8F8E) + (_selB + 1)
                              : ModbusStudioText.T(0x144) + (LsTypes.IsMath(n.Output.T) ? ModbusStudioText.T(0x8F80) : ModbusStudioText.T(0x8F78)) + (n.OutputIndex + 1) + ModbusStudioText.T(0x144) + LsTypes.Name(n.Output.T));
            }
            string sl = ModbusStudioText.T(0x272E) + _project.Rungs.Count + ModbusStudioText.T(0x8F96) + _project.ElementCount() + ModbusStudioText.T(0x8FA4)
                        + _scanCount.ToString(CultureInfo.InvariantCulture) + ModbusStudioText.T(0x4520) + (_running ? ModbusStudioText.T(0x8FBE) : ModbusStudioText.T(0x8FB2)) + ModbusStudioText.T(0x4520) + sel;
            if (_lblStatus.Text != sl) _lblStatus.Text = sl;
            string ms = _message + ModbusStudioText.T(0x8FC8);
            if (_lblMsg.Text != ms) _lblMsg.Text = ms;
        }

        /// <summary>
        /// Stores the message and redraws both status labels at once.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Toast(string s)
        {
            _message = s;
            UpdateStatus();
        }

        /// <summary>
        /// Central commit for every edit. Fold state and multi-selection are dropped because
        /// indices may have shifted. The project is normalized before serializing, so the snapshot
        /// compares in canonical form. A previous snapshot is pushed only when the JSON actually
        /// differs, and a real change clears redo. Refresh and Changed happen even when nothing
        /// changed.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void AfterEdit()
        {
            _multiSel.Clear();
            _selWholeRung = false;
            _folded.Clear();
            _project.Normalize();
            string j = _project.ToJson();
            if (j != _lastJson)
            {
                _undo.Add(_lastJson);
                // Keeps at most 50 undo steps by dropping the oldest.
                if (_undo.Count > 50)
                    _undo.RemoveAt(0);
                _redo.Clear();
                _lastJson = j;
            }
            RefreshAll(true);
        }

        /// <summary>
        /// Moves the current JSON onto the redo stack and restores the newest undo snapshot. It
        /// returns false, with a toast, when there is nothing to undo. The toast reports how many
        /// steps remain.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool Undo()
        {
            if (_undo.Count == 0)
            {
                Toast(ModbusStudioText.T(0x8FE4));
                return false;
            }
            _redo.Add(_lastJson);
            string snap = _undo[_undo.Count - 1];
            _undo.RemoveAt(_undo.Count - 1);
            ApplySnapshot(snap);
            Toast(ModbusStudioText.T(0x8FF8) + _undo.Count + ModbusStudioText.T(0x900E));
            return true;
        }

        /// <summary>
        /// Mirror of Undo. The redo stack has no cap, but it is emptied by the next real edit.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool Redo()
        {
            if (_redo.Count == 0)
            {
                Toast(ModbusStudioText.T(0x9018));
                return false;
            }
            _undo.Add(_lastJson);
            string snap = _redo[_redo.Count - 1];
            _redo.RemoveAt(_redo.Count - 1);
            ApplySnapshot(snap);
            Toast(ModbusStudioText.T(0x902C));
            return true;
        }

        /// <summary>
        /// Rebuilds a new project instance from JSON and re-serializes it for the baseline. The
        /// selection is cleared because its indices may not exist in the restored project. Changed
        /// is raised.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ApplySnapshot(string json)
        {
            _project = LsProject.FromJson(json);
            _lastJson = _project.ToJson();
            ClearSelection();
            _folded.Clear();
            RefreshAll(true);
        }

        /// <summary>
        /// Resize first so the canvas has the right extent before the repaint is queued.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RefreshAll(bool raiseChanged)
        {
            UpdateCanvasSize();
            UpdateStatus();
            _canvas.Invalidate();
            if (raiseChanged)
                RaiseChanged();
        }

        /// <summary>
        /// Copies the event to a local first, so a handler removed between the check and the call
        /// cannot cause a null call.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RaiseChanged()
        {
            Action h = Changed;
            if (h != null)
                h();
        }

        /// <summary>
        /// Shortcuts are caught here before child controls see them: Ctrl+Z undoes; Ctrl+Y or
        /// Ctrl+Shift+Z redoes; Delete or Backspace deletes the selection; Escape clears it. Each
        /// handled key returns true so it goes no further.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == (Keys.Z | Keys.Control))
            {
                Undo();
                return true;
            }
            if (keyData == (Keys.Y | Keys.Control) || keyData == (Keys.Z | Keys.Shift | Keys.Control))
            {
                Redo();
                return true;
            }
            if (keyData == Keys.Delete || keyData == Keys.Back)
            {
                DeleteSelection();
                return true;
            }
            if (keyData == Keys.Escape)
            {
                ClearSelection();
                UpdateStatus();
                _canvas.Invalidate();
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Horizontal layout of one rung, starting at X 56 just right of the left rail. Stages are
        /// 108 wide and outputs twice their OutWireHalf. An output is preceded by 32 px when it is
        /// first or follows a stage, and by 26 px after another output. A stage is preceded by 26
        /// px only after an output, so consecutive stages touch. Example: stage, stage, coil gives
        /// 56–164, 164–272, then 304–356.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static List<NodeBox> RungBoxes(LsRung r)
        {
            var list = new List<NodeBox>();
            var nodes = r.Nodes();
            const int afterHeader = 32;
            const int between = 26;
            const int stageBox = 108;

            int x = 56;
            bool first = true;
            bool prevOut = false;
            for (int i = 0; i < nodes.Count; i++)
            {
                LsNode n = nodes[i];
                if (n.IsStage)
                {
                    if (!first && !prevOut)
                        x += between;
                    list.Add(new NodeBox { Index = i, X = x, W = stageBox, IsStage = true });
                    x += stageBox;
                    prevOut = true;
                }
                else
                {
                    int half = OutWireHalf(n.Output.T);
                    x += first ? afterHeader : (prevOut ? afterHeader : between);
                    list.Add(new NodeBox { Index = i, X = x, W = half * 2, IsStage = false });
                    x += half * 2;
                    prevOut = false;
                }
                first = false;
            }
            return list;
        }

        /// <summary>
        /// Centre X of every output box in order; stage boxes are skipped.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int[] OutputCenters(LsRung r, int outX)
        {
            var list = new List<int>();
            foreach (NodeBox b in RungBoxes(r))
            {
                if (!b.IsStage)
                    list.Add(b.CenterX);
            }
            return list.ToArray();
        }

        /// <summary>
        /// Describes one selectable cell or a hit result. Node, Span and SpanItem default to -1,
        /// while R and B default to 0, so creators set B explicitly. Rect is the hit rectangle
        /// HitAt found.
        /// </summary>
        private sealed class CellRef
        {
            public int R, B, Node, Span, SpanItem;
            public bool WholeRung;
            public Rectangle Rect;

            [MethodImpl(MethodImplOptions.NoInlining)]
            public CellRef()
            {
                Node = -1;
                Span = -1;
                SpanItem = -1;
            }
        }

        /// <summary>
        /// Layout of one span row: its index, the fork and join X on the main wire, and the row's
        /// centre Y.
        /// </summary>
        private sealed class SpanBox
        {
            public int Index, ForkX, JoinX, Cy;

            /// <summary>
            /// Items are placed from 26 px after the fork, each centre offset by its wire gap and
            /// 56 px after the previous item's right edge. When the last edge plus 12 would pass
            /// JoinX, and fork and join are more than 32 px apart, every centre is scaled toward
            /// ForkX. Example: fork 56 with two contacts gives 106 and 210 (edge 234); with JoinX
            /// 164, k = 96/178 ≈ 0.539, giving 83 and 139.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public int[] Centers(List<LsItem> items)
            {
                int n = items == null ? 0 : items.Count;
                var centers = new int[n];
                if (n == 0)
                    return centers;
                const int gap = 26;
                const int step = 56;
                int cx = ForkX + gap;
                for (int i = 0; i < n; i++)
                {
                    int g = ItemWireGap(items[i]);
                    centers[i] = cx + g;
                    cx = centers[i] + g + step;
                }
                int last = centers[n - 1] + ItemWireGap(items[n - 1]);
                if (last + 12 > JoinX && JoinX - 12 > ForkX + 20)
                {
                    double k = (double)(JoinX - 12 - ForkX) / (last - ForkX);
                    for (int i = 0; i < n; i++)
                        centers[i] = ForkX + (int)Math.Round((centers[i] - ForkX) * k);
                }
                return centers;
            }
        }

        /// <summary>
        /// Horizontal extent of one node. Boxes are created one per node in Nodes() order, so box k
        /// belongs to node k.
        /// </summary>
        private sealed class NodeBox
        {
            public int Index, X, W;
            public bool IsStage;
            public int CenterX { [MethodImpl(MethodImplOptions.NoInlining)] get { return X + W / 2; } }
            public int Right { [MethodImpl(MethodImplOptions.NoInlining)] get { return X + W; } }
        }

        /// <summary>
        /// Vertical geometry of one rung. Y is the top of the body below the header, H the body
        /// height, Cy the main wire Y, HeaderY the header top, and MainH and SpanRows the two body
        /// parts.
        /// </summary>
        private sealed class RungLayout
        {
            public readonly List<NodeBox> Boxes = new List<NodeBox>();
            public readonly List<SpanBox> Spans = new List<SpanBox>();
            public int Y, H, Cy, N, HeaderY, MainH, SpanRows;

            /// <summary>
            /// Right edge of the last box, or 56 when the rung has no boxes.
            /// </summary>
            public int Right
            {
                [MethodImpl(MethodImplOptions.NoInlining)]
                get { return Boxes.Count > 0 ? Boxes[Boxes.Count - 1].Right : 56; }
            }

            /// <summary>
            /// Span rows stack from 12 px below Y at a 72 px pitch, each centred 36 px into its
            /// row. Example: row 0 at Y + 48, row 1 at Y + 120.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public int SpanCy(int k)
            {
                return Y + 12 + k * 72 + 36;
            }
        }

        /// <summary>
        /// Whole-canvas size plus RailR, the X of the right power rail that every rung shares.
        /// </summary>
        private sealed class LayoutInfo
        {
            public readonly List<RungLayout> Rungs = new List<RungLayout>();
            public int W, H, RailR;
        }

        /// <summary>
        /// Rungs are stacked from Y 8: a 28 px header, then a body of max(72, branches × 72 + 20),
        /// plus spans × 72 + 12 when spans exist, then a 10 px gap. The main wire sits below the
        /// span area at half of the main height. Example: 2 branches and 1 span give header 8–36,
        /// Cy 202 and the next header at 294. RailR is the widest Right (at least 176) plus 32, and
        /// W is at least 720.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private LayoutInfo BuildLayout()
        {
            LayoutInfo info = new LayoutInfo();
            int y = 8;
            int maxRight = 176;
            for (int i = 0; i < _project.Rungs.Count; i++)
            {
                LsRung r = _project.Rungs[i];
                int bc = r.MaxBranches();
                int mainH = Math.Max(72, bc * 72 + 20);
                int spanRows = r.Spans == null ? 0 : r.Spans.Count;
                int spanAreaH = spanRows > 0 ? spanRows * 72 + 12 : 0;
                int h = mainH + spanAreaH;
                int oldY = y;
                bool folded = _folded.Contains(i);

                const int headerH = 28;
                y += headerH;

                // A folded rung gets a 12 px body with no boxes or spans, so painting and hit
                // testing skip its contents.
                if (folded)
                {
                    const int foldedMain = 12;
                    var fl = new RungLayout
                    {
                        Y = y,
                        H = foldedMain,
                        Cy = y + foldedMain / 2,
                        N = bc,
                        MainH = foldedMain,
                        SpanRows = 0,
                        HeaderY = oldY
                    };
                    info.Rungs.Add(fl);
                    y += fl.H + 10;
                    continue;
                }

                int ry = y;
                int cy = y + spanAreaH + mainH / 2;
                RungLayout rl = new RungLayout
                {
                    Y = ry,
                    H = h,
                    Cy = cy,
                    N = bc,
                    MainH = mainH,
                    SpanRows = spanRows,
                    HeaderY = oldY
                };
                rl.Boxes.AddRange(RungBoxes(r));

                if (spanRows > 0)
                {
                    var nodes = r.Nodes();
                    for (int k = 0; k < spanRows; k++)
                    {
                        LsSpan sp = r.Spans[k];
                        SpanBox b = new SpanBox { Index = k, Cy = rl.SpanCy(k) };
                        // A null span is stretched across the full rung width.
                        if (sp != null)
                        {
                            b.ForkX = StageEdgeX(rl, nodes, sp.From, true);
                            b.JoinX = StageEdgeX(rl, nodes, sp.To, false);
                        }
                        else
                        {
                            b.ForkX = 56;
                            b.JoinX = rl.Right;
                        }
                        rl.Spans.Add(b);
                    }
                }

                if (rl.Right > maxRight)
                    maxRight = rl.Right;
                info.Rungs.Add(rl);
                y += h + 10;
            }
            info.H = y + 8;
            info.RailR = maxRight + 32;
            info.W = Math.Max(720, info.RailR + 30);
            return info;
        }

        /// <summary>
        /// Finds the box of the stage with the given StageIndex by walking boxes and nodes
        /// together, and returns its left edge for a fork or its right edge for a join. A stage
        /// that is not found falls back to 56 or to the rung's Right.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int StageEdgeX(RungLayout rl, List<LsNode> nodes, int stageIdx, bool left)
        {
            for (int i = 0; i < rl.Boxes.Count && i < nodes.Count; i++)
            {
                LsNode n = nodes[i];
                if (n.IsStage && n.StageIndex == stageIdx)
                    return left ? rl.Boxes[i].X : rl.Boxes[i].Right;
            }
            return left ? 56 : rl.Right;
        }

        /// <summary>
        /// The canvas sits in an AutoScroll host, so its size drives the scrollbars. It is resized
        /// only when a dimension changes, which avoids needless relayout.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void UpdateCanvasSize()
        {
            if (_project == null || _canvas == null)
                return;
            LayoutInfo info = BuildLayout();
            if (_canvas.Width != info.W || _canvas.Height != info.H)
                _canvas.Size = new Size(info.W, info.H);
        }

        /// <summary>
        /// Matches the 14 px fold square that DrawSectionHeader paints at X 8, centred 13 px below
        /// each header top. MouseDown checks it before any cell hit.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private int FoldHeaderAt(Point p)
        {
            LayoutInfo info = BuildLayout();
            for (int i = 0; i < info.Rungs.Count && i < _project.Rungs.Count; i++)
            {
                RungLayout rl = info.Rungs[i];
                Rectangle foldBox = new Rectangle(8, rl.HeaderY + 13 - 7, 14, 14);
                if (foldBox.Contains(p))
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// On the blank project, any point from X 22 to RailR within 22 px of the main wire hits
        /// node 0, branch 0. Otherwise, rung by rung: a folded rung's header bar is a whole-rung
        /// hit, and so is the left rail band at X 22–40. Stage branches give 92×46 cells, outputs
        /// give OutHitHalf-wide 52 px cells, and span items are tested last. The first match wins.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private CellRef HitAt(Point p)
        {
            LayoutInfo info = BuildLayout();
            if (IsBlankProject())
            {
                RungLayout rl0 = info.Rungs[0];
                if (p.X >= 22 && p.X <= info.RailR && Math.Abs(p.Y - rl0.Cy) <= 22)
                {
                    return new CellRef
                    {
                        R = 0,
                        B = 0,
                        Node = 0,
                        Rect = new Rectangle(22, rl0.Y, info.RailR - 30 + 18, rl0.H)
                    };
                }
                return null;
            }
            for (int i = 0; i < _project.Rungs.Count; i++)
            {
                LsRung r = _project.Rungs[i];
                RungLayout rl = info.Rungs[i];
                var nodes = r.Nodes();

                if (_folded.Contains(i))
                {
                    int fw = Math.Max(600, info.W - 8);
                    if (p.X >= 4 && p.X <= fw + 4 && p.Y >= rl.HeaderY && p.Y <= rl.HeaderY + 26)
                    {
                        return new CellRef
                        {
                            R = i,
                            B = -1,
                            Node = -1,
                            WholeRung = true,
                            Rect = new Rectangle(4, rl.HeaderY, fw, 26)
                        };
                    }
                    continue;
                }

                if (p.X >= 22 && p.X <= 40 && p.Y >= rl.Y - 5 && p.Y <= rl.Y + rl.H + 5)
                {
                    return new CellRef
                    {
                        R = i,
                        B = -1,
                        Node = -1,
                        WholeRung = true,
                        Rect = new Rectangle(22, rl.Y, info.RailR - 30 + 18, rl.H)
                    };
                }

                for (int k = 0; k < rl.Boxes.Count && k < nodes.Count; k++)
                {
                    NodeBox b = rl.Boxes[k];
                    LsNode n = nodes[k];
                    if (n.IsStage)
                    {
                        LsStage stg = n.Stage;
                        int cells = stg.Items.Count;
                        for (int br = 0; br < cells; br++)
                        {
                            // Parallel branches are spread 72 px apart and centred on Cy. Example:
                            // 3 branches sit at -72, 0 and +72; 2 branches at -36 and +36.
                            // Painting and highlighting repeat the same formula.
                            int py = stg.IsParallel
                                ? rl.Cy + (int)Math.Round((br - (cells - 1) / 2.0) * 72)
                                : rl.Cy;
                            var rect = new Rectangle(b.CenterX - 46, py - 23, 92, 46);
                            if (rect.Contains(p))
                                return new CellRef { R = i, B = br, Node = k, Rect = rect };
                        }
                    }
                    else
                    {
                        int half = OutHitHalf(n.Output.T);
                        var rect = new Rectangle(b.CenterX - half, rl.Cy - 26, half * 2, 52);
                        if (rect.Contains(p))
                            return new CellRef { R = i, B = -1, Node = k, Rect = rect };
                    }
                }

                for (int k = 0; k < rl.Spans.Count; k++)
                {
                    SpanBox sb = rl.Spans[k];
                    LsSpan sp = r.Spans[k];
                    if (sp == null || sp.Items == null)
                        continue;
                    int[] centers = sb.Centers(sp.Items);
                    for (int j = 0; j < centers.Length; j++)
                    {
                        var rect = new Rectangle(centers[j] - 46, sb.Cy - 23, 92, 46);
                        if (rect.Contains(p))
                            return new CellRef { R = i, B = -1, Node = -1, Span = k, SpanItem = j, Rect = rect };
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Recognizes the untouched starter: exactly one rung, no spans, an empty Chain, one stage
        /// holding one item of the type bound to _btnWIRE with an empty address, and a main output
        /// of the type bound to _btnCOIL with an empty address. In this state painting shows a bare
        /// wire, the whole wire is clickable, and AddStage or a double-click replaces the
        /// placeholder.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool IsBlankProject()
        {
            if (_project == null || _project.Rungs == null || _project.Rungs.Count != 1)
                return false;
            LsRung r = _project.Rungs[0];
            if (r == null)
                return false;
            if (r.Spans != null && r.Spans.Count > 0)
                return false;
            if (r.Chain != null && r.Chain.Count > 0)
                return false;
            if (r.Stages == null || r.Stages.Count != 1)
                return false;
            LsStage g = r.Stages[0];
            if (g == null || g.Items == null || g.Items.Count != 1)
                return false;
            LsItem it = g.Items[0];
            if (it == null || it.T != ModbusStudioText.T(0x21CE) || !string.IsNullOrEmpty(it.A))
                return false;
            LsOutput o = r.Out;
            return o != null && o.T == ModbusStudioText.T(0x21DA) && string.IsNullOrEmpty(o.A);
        }

        /// <summary>
        /// A missing key counts as unpowered, as does any value while monitoring is off.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool On(string key)
        {
            double v;
            return _monitoring && _probes.TryGetValue(key, out v) && v != 0;
        }

        /// <summary>
        /// Probe key for a whole span row, built from the rung and span indices; the item index
        /// does not enter the key. A rung index out of range gives a fixed key.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private string SpanFlowKey(int rungIdx, int spIdx, int itIdx)
        {
            if (rungIdx < 0 || rungIdx >= _project.Rungs.Count)
                return ModbusStudioText.T(0x9036);

            return ModbusStudioText.T(0x2404) + rungIdx + ModbusStudioText.T(0x240A) + spIdx;
        }

        /// <summary>
        /// Returns a new pen that callers dispose. Powered wires are drawn 0.5 px thicker.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static Pen WirePen(bool live)
        {
            return new Pen(live ? CLive : CWire, live ? 2.7f : 2.2f);
        }

        /// <summary>
        /// Paints one header bar at least 600 px wide, with a bottom line that is heavier and
        /// accented for the active rung. The fold square shows a right-pointing triangle when
        /// folded and a down-pointing one when open. After it come the 1-based rung number and a
        /// chip placed after the measured width of that number.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void DrawSectionHeader(Graphics g, RungLayout rl, int index, int canvasW, bool active)
        {
            var bar = new Rectangle(4, rl.HeaderY, Math.Max(600, canvasW - 8), 26);
            using (SolidBrush b = new SolidBrush(active ? CHeadBgActive : CHeadBg))
                g.FillRectangle(b, bar);
            using (Pen p = new Pen(active ? CAccent : CHeadLine, active ? 1.6f : 1f))
                g.DrawLine(p, bar.Left, bar.Bottom - 1, bar.Right, bar.Bottom - 1);

            int cy = rl.HeaderY + 13;
            bool folded = _folded.Contains(index);
            Rectangle foldBox = new Rectangle(bar.Left + 4, cy - 7, 14, 14);
            using (SolidBrush fb = new SolidBrush(Color.White))
                g.FillRectangle(fb, foldBox);
            using (Pen bp = new Pen(CHeadLine))
                g.DrawRectangle(bp, foldBox);
            using (SolidBrush arrow = new SolidBrush(active ? CAccent : CSym))
            {
                Point[] tri;
                if (folded)
                {
                    tri = new[]
                    {
                        new Point(foldBox.X + 5, foldBox.Y + 3),
                        new Point(foldBox.X + 5, foldBox.Bottom - 3),
                        new Point(foldBox.X + 10, cy)
                    };
                }
                else
                {
                    tri = new[]
                    {
                        new Point(foldBox.X + 3, foldBox.Y + 5),
                        new Point(foldBox.X + 11, foldBox.Y + 5),
                        new Point(foldBox.X + 7, foldBox.Y + 10)
                    };
                }
                g.FillPolygon(arrow, tri);
            }

            string num = ModbusStudioText.T(0x9048) + (index + 1);
            using (SolidBrush tb = new SolidBrush(CHeadText))
                g.DrawString(num, FTitle, tb, foldBox.Right + 6, cy - FTitle.GetHeight(g) / 2f);

            int numW = (int)Math.Ceiling(g.MeasureString(num, FTitle).Width);
            Rectangle chip = new Rectangle(foldBox.Right + 12 + numW, cy - 8, 32, 16);
            using (SolidBrush cb = new SolidBrush(Color.FromArgb(213, 220, 231)))
                g.FillRectangle(cb, chip);
            using (SolidBrush tt = new SolidBrush(Color.FromArgb(92, 104, 122)))
                g.DrawString(ModbusStudioText.T(0x9054), FChip, tt, chip, Center);
        }

        /// <summary>
        /// Repaints everything from a fresh layout. The blank project shows only its header, the
        /// left rail and one bare wire to the right rail. Otherwise each rung draws its header and,
        /// unless folded, the rails, the nodes from left to right, the wire to RailR, its spans,
        /// and the selection outlines.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Canvas_Paint(object sender, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(CBg);
            LayoutInfo info = BuildLayout();
            bool mon = _monitoring;

            if (IsBlankProject())
            {
                RungLayout rl0 = info.Rungs[0];
                DrawSectionHeader(g, rl0, 0, info.W, true);
                using (Pen p = WirePen(mon))
                    g.DrawLine(p, 30, rl0.Y + 2, 30, rl0.Y + rl0.H - 2);
                using (Pen p = WirePen(false))
                {
                    g.DrawLine(p, 30, rl0.Cy, info.RailR, rl0.Cy);
                    g.DrawLine(p, info.RailR, rl0.Cy - 8, info.RailR, rl0.Cy + 8);
                }
                return;
            }

            for (int i = 0; i < _project.Rungs.Count; i++)
            {
                LsRung r = _project.Rungs[i];
                RungLayout rl = info.Rungs[i];
                var nodes = r.Nodes();
                bool selRung = _selR == i;

                DrawSectionHeader(g, rl, i, info.W, selRung);

                if (_folded.Contains(i))
                    continue;

                // The left rail and its stub to X 56 count as powered whenever monitoring is on.
                using (Pen p = WirePen(mon))
                    g.DrawLine(p, 30, rl.Y + 2, 30, rl.Y + rl.H - 2);
                using (Pen p = WirePen(mon))
                    g.DrawLine(p, 30, rl.Cy, 56, rl.Cy);

                int lastX = 56;
                bool lastOutLive = mon;
                for (int k = 0; k < rl.Boxes.Count && k < nodes.Count; k++)
                {
                    NodeBox b = rl.Boxes[k];
                    LsNode n = nodes[k];
                    bool outLive;
                    if (n.IsStage)
                    {
                        LsStage stg = n.Stage;
                        // Probe keys for a stage are built from the rung and stage indices, with
                        // one suffix for its input, one for its output, and one plus the branch
                        // number for each branch.
                        string stageBase = ModbusStudioText.T(0x2404) + i + ModbusStudioText.T(0x26C4) + n.StageIndex;
                        bool inLive = On(stageBase + ModbusStudioText.T(0x26CC));
                        bool stageOut = On(stageBase + ModbusStudioText.T(0x26EC));
                        int cells = stg.Items.Count;
                        int left = b.X;
                        int right = b.Right;
                        int mid = b.CenterX;

                        // Parallel stages get vertical bus lines at both edges: the left one
                        // coloured by the stage input, the right one by the stage output.
                        if (stg.IsParallel)
                        {
                            int topY = rl.Cy + (int)Math.Round((0 - (cells - 1) / 2.0) * 72);
                            int botY = rl.Cy + (int)Math.Round((cells - 1 - (cells - 1) / 2.0) * 72);
                            using (Pen p = WirePen(inLive))
                                g.DrawLine(p, left, topY, left, botY);
                            using (Pen p = WirePen(stageOut))
                                g.DrawLine(p, right, topY, right, botY);
                        }

                        for (int br = 0; br < cells; br++)
                        {
                            LsItem it = stg.Items[br];
                            int itemY = stg.IsParallel
                                ? rl.Cy + (int)Math.Round((br - (cells - 1) / 2.0) * 72)
                                : rl.Cy;
                            bool cellOut = On(stageBase + ModbusStudioText.T(0x26D6) + br);
                            // A parallel branch's right half is powered only when the input is
                            // powered and that branch passes; in a series stage it follows the
                            // stage output.
                            bool segIn = inLive && cellOut;
                            bool cellOutLive = stg.IsParallel ? segIn : stageOut;
                            int gap = ItemWireGap(it);
                            using (Pen p = WirePen(inLive))
                                g.DrawLine(p, left, itemY, mid - gap, itemY);
                            using (Pen p = WirePen(cellOutLive))
                                g.DrawLine(p, mid + gap, itemY, right, itemY);
                        }

                        // Non-compare items are drawn first and compares second, so a compare's
                        // background fill and frame land on top of everything else in the stage.
                        for (int pass = 0; pass < 2; pass++)
                        {
                            for (int br = 0; br < cells; br++)
                            {
                                LsItem it = stg.Items[br];
                                if (LsTypes.IsCompare(it.T) != (pass == 1))
                                    continue;
                                int itemY = stg.IsParallel
                                    ? rl.Cy + (int)Math.Round((br - (cells - 1) / 2.0) * 72)
                                    : rl.Cy;
                                bool cellOut = On(stageBase + ModbusStudioText.T(0x26D6) + br);
                                bool segOut = stg.IsParallel ? (inLive && cellOut) : stageOut;
                                DrawItem(g, it, mid, itemY, segOut);
                            }
                        }

                        outLive = stageOut;
                    }
                    else
                    {
                        // Output power comes from the key LsCompiler.OutKey builds for this rung
                        // and output index.
                        outLive = On(LsCompiler.OutKey(i, n.OutputIndex));
                        DrawOutput(g, n.Output, b.CenterX, rl.Cy, outLive);
                    }

                    // Once a box is drawn, the gap wire from the previous box's right edge to this
                    // box is drawn in the colour of the power feeding this node.
                    if (b.X > lastX)
                    {
                        using (Pen p = WirePen(lastOutLive))
                            g.DrawLine(p, lastX, rl.Cy, b.X, rl.Cy);
                    }
                    lastX = b.Right;
                    lastOutLive = outLive;
                }

                if (info.RailR > lastX)
                {
                    using (Pen p = WirePen(lastOutLive))
                        g.DrawLine(p, lastX, rl.Cy, info.RailR, rl.Cy);
                }
                // The right-rail tick is always drawn in the unpowered colour.
                using (Pen p = WirePen(false))
                {
                    g.DrawLine(p, info.RailR, rl.Cy - 8, info.RailR, rl.Cy + 8);
                }

                for (int k = 0; k < rl.Spans.Count; k++)
                {
                    SpanBox sb = rl.Spans[k];
                    LsSpan sp = r.Spans[k];
                    if (sp == null || sp.Items == null || sp.Items.Count == 0)
                        continue;
                    int left = sb.ForkX;
                    int right = sb.JoinX;
                    int by = sb.Cy;
                    int n = sp.Items.Count;

                    // The vertical drops from the main wire to the span row use the monitoring
                    // colour. Every item wire in the row shares one probe value.
                    using (Pen p = WirePen(mon))
                    {
                        g.DrawLine(p, left, rl.Cy, left, by);
                        g.DrawLine(p, right, by, right, rl.Cy);
                    }

                    bool rail = On(SpanFlowKey(i, k, 0));
                    // Null items are swapped for wire items, so Centers and DrawItem always get
                    // non-null entries.
                    var items = new List<LsItem>(n);
                    for (int j = 0; j < n; j++)
                        items.Add(sp.Items[j] ?? LsItem.Wire());
                    int[] cx = sb.Centers(items);
                    int prevX = left;
                    for (int j = 0; j < n; j++)
                    {
                        int gap = ItemWireGap(items[j]);
                        using (Pen p = WirePen(rail))
                            g.DrawLine(p, prevX, by, cx[j] - gap, by);
                        prevX = cx[j] + gap;
                    }
                    using (Pen p = WirePen(rail))
                        g.DrawLine(p, prevX, by, right, by);

                    for (int pass = 0; pass < 2; pass++)
                    {
                        for (int j = 0; j < n; j++)
                        {
                            LsItem it = items[j];
                            if (LsTypes.IsCompare(it.T) != (pass == 1))
                                continue;

                            DrawItem(g, it, cx[j], by, rail);
                        }
                    }

                    // Dots mark where the span leaves and rejoins the main wire.
                    using (SolidBrush b = new SolidBrush(mon ? CLive : CWire))
                    {
                        g.FillEllipse(b, left - 4, rl.Cy - 4, 8, 8);
                        g.FillEllipse(b, right - 4, rl.Cy - 4, 8, 8);
                    }
                }

                // Outlines come from the shift list when it has entries; otherwise from the span
                // selection, and otherwise from the node selection.
                var marks = new List<CellRef>();
                if (_multiSel.Count > 0)
                {
                    foreach (CellRef m in _multiSel)
                    {
                        if (m.R == i)
                            marks.Add(m);
                    }
                }
                else if (_selR == i && _selSpan >= 0)
                    marks.Add(CurrentRef());
                else if (_selR == i && _selNode >= 0 && _selNode < rl.Boxes.Count)
                    marks.Add(new CellRef { R = i, Node = _selNode, B = _selB });

                foreach (CellRef m in marks)
                {
                    Rectangle hl = Rectangle.Empty;
                    if (m.Span >= 0)
                    {
                        if (m.Span < rl.Spans.Count && m.Span < r.Spans.Count)
                        {
                            SpanBox sb = rl.Spans[m.Span];
                            LsSpan sp = r.Spans[m.Span];
                            if (sp != null && sp.Items != null && m.SpanItem >= 0 && m.SpanItem < sp.Items.Count)
                            {
                                int cx = sb.Centers(sp.Items)[m.SpanItem];
                                hl = new Rectangle(cx - 46 + 3, sb.Cy - 16, 92 - 6, 32);
                            }
                        }
                    }
                    else if (m.Node >= 0 && m.Node < rl.Boxes.Count && m.Node < nodes.Count)
                    {
                        NodeBox b = rl.Boxes[m.Node];
                        if (b.IsStage)
                        {
                            LsStage stg = nodes[m.Node].Stage;
                            if (m.B >= 0 && m.B < stg.Items.Count)
                            {
                                int py = stg.IsParallel
                                    ? rl.Cy + (int)Math.Round((m.B - (stg.Items.Count - 1) / 2.0) * 72)
                                    : rl.Cy;
                                hl = new Rectangle(b.CenterX - 46 + 3, py - 16, 92 - 6, 32);
                            }
                        }
                        else
                        {
                            int half = OutHitHalf(nodes[m.Node].Output.T);
                            hl = new Rectangle(b.CenterX - half + 3, rl.Cy - 18, half * 2 - 6, 36);
                        }
                    }
                    if (!hl.IsEmpty)
                    {
                        // Without a shift list, every mark is primary. With one, only the cell
                        // matching the single selection gets the thicker pen.
                        bool primary = _multiSel.Count == 0
                            || (m.R == _selR && m.Node == _selNode && m.B == _selB && m.Span == _selSpan
                                && m.SpanItem == _selSpanItem);
                        using (Pen p = new Pen(CAccent, primary ? 1.8f : 1.2f))
                        {
                            p.DashStyle = DashStyle.Dash;
                            p.DashPattern = new float[] { 4f, 3f };
                            g.DrawRectangle(p, hl);
                        }
                    }
                }

                // The whole-rung outline spans the rung body from the left rail to the right rail.
                if (_selWholeRung && _selR == i)
                {
                    Rectangle hl = new Rectangle(24, rl.Y + 2, info.RailR - 30 + 12, rl.H - 4);
                    using (Pen p = new Pen(CAccent, 1.8f))
                    {
                        p.DashStyle = DashStyle.Dash;
                        p.DashPattern = new float[] { 5f, 3f };
                        g.DrawRectangle(p, hl);
                    }
                }
            }
        }

        /// <summary>
        /// An empty token shows a placeholder text and a constant shows as typed. A token that
        /// names a known variable shows that variable's raw address text, and anything else shows
        /// unchanged.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private string DisplayAddr(string a)
        {
            if (string.IsNullOrEmpty(a))
                return ModbusStudioText.T(0x7DAA);
            if (LsTypes.IsConst(a))
                return a;
            LogicVar v = ExternalVars.Find(_external, a);
            if (v != null && v.Address != null && !string.IsNullOrEmpty(v.Address.Raw))
                return v.Address.Raw;
            return a;
        }

        /// <summary>
        /// Chooses the two caption lines. When the token resolves to a variable whose name differs
        /// (ignoring case) from the shown address, the name goes on top and the address below;
        /// otherwise the address goes on top and the type text below. Example: token "Pump" bound
        /// to raw address "40001" gives "Pump" over "40001".
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Caption(string token, string typeText, out string top, out string sub)
        {
            string addr = DisplayAddr(token);
            string name = null;
            if (!string.IsNullOrEmpty(token) && !LsTypes.IsConst(token))
            {
                LogicVar v = ExternalVars.Find(_external, token);
                if (v != null && !string.IsNullOrEmpty(v.Name))
                    name = v.Name;
            }
            if (!string.IsNullOrEmpty(name) && !string.Equals(name, addr, StringComparison.OrdinalIgnoreCase))
            {
                top = name;
                sub = addr;
                return;
            }
            top = addr;
            sub = typeText;
        }

        /// <summary>
        /// Half-width of an item's symbol, where its wires stop: 48 for a compare's 96-wide box, 24
        /// for everything else.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int ItemWireGap(LsItem it)
        {
            return it != null && LsTypes.IsCompare(it.T) ? 48 : 24;
        }

        /// <summary>
        /// A compare is drawn as a framed box showing "A op B" and its type caption; the background
        /// is filled first so wires underneath are hidden. Contacts get two bars 18 px apart, with
        /// a diagonal for the type bound to _btnNC. Edge types add a letter between the bars. Every
        /// item except the type bound to _btnWIRE also gets a top caption from Caption.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void DrawItem(Graphics g, LsItem it, int cx, int cy, bool lit)
        {
            Color c = lit ? CLive : CSym;
            if (LsTypes.IsCompare(it.T))
            {
                var clr = new RectangleF(cx - 47, cy - 13, 94, 26);
                using (SolidBrush bg = new SolidBrush(_canvas == null ? Color.White : _canvas.BackColor))
                    g.FillRectangle(bg, clr);
                using (Pen p = new Pen(c, 2))
                    g.DrawRectangle(p, cx - 48, cy - 14, 96, 28);
                string txt = DisplayAddr(it.A) + ModbusStudioText.T(0x144) + LsTypes.NormalizeOp(it.Op) + ModbusStudioText.T(0x144) + DisplayAddr(it.B);
                using (SolidBrush b = new SolidBrush(lit ? CLive : CLabel))
                    g.DrawString(txt, FAddrSmall, b, new RectangleF(cx - 46, cy - 12, 92, 24), AddrFmt);
                using (SolidBrush b = new SolidBrush(CSub))
                    g.DrawString(ModbusStudioText.T(0x21F2), FSub, b, new RectangleF(cx - 52, cy + 15, 104, 21), Center);
                return;
            }
            using (Pen p = new Pen(c, 2.4f))
            {
                if (it.T == ModbusStudioText.T(0x21BE) || it.T == ModbusStudioText.T(0x21C6) || LsTypes.IsEdge(it.T))
                {
                    g.DrawLine(p, cx - 9, cy - 13, cx - 9, cy + 13);
                    g.DrawLine(p, cx + 9, cy - 13, cx + 9, cy + 13);
                    if (it.T == ModbusStudioText.T(0x21C6))
                        g.DrawLine(p, cx - 14, cy + 13, cx + 14, cy - 13);
                }
            }
            if (LsTypes.IsEdge(it.T))
            {
                using (SolidBrush b = new SolidBrush(lit ? CLive : CLabel))
                    g.DrawString(it.T == ModbusStudioText.T(0x830) ? ModbusStudioText.T(0x45EC) : ModbusStudioText.T(0x45F2),
                        FLbl, b, new RectangleF(cx - 9, cy - 8, 18, 16), Center);
            }
            string top = null;
            string bot = it.T;
            if (it.T != ModbusStudioText.T(0x21CE))
                Caption(it.A, it.T, out top, out bot);

            if (top != null)
            {
                using (SolidBrush b = new SolidBrush(lit ? CLive : CLabel))
                    g.DrawString(top, FAddr, b, new RectangleF(cx - 54, cy - 34, 108, 22), AddrFmt);
            }
            using (SolidBrush b = new SolidBrush(CSub))
                g.DrawString(bot, FNum, b, new RectangleF(cx - 52, cy + 15, 104, 21), Center);
        }

        /// <summary>
        /// Math outputs draw a 104×30 box holding their expression, with a single-source form for
        /// the type bound to _btnMOVE. Other box types draw 80×30 with the type name and a preset
        /// line, showing 1 for a counter and 1000 for a timer when P is not positive. Coils draw
        /// two arcs, and the types bound to _btnSET and _btnRST add a letter. Counters with a reset
        /// address append it to the bottom caption.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void DrawOutput(Graphics g, LsOutput o, int cx, int cy, bool lit)
        {
            using (Pen p = new Pen(lit ? CLive : CSym, 2.4f))
            {
                if (LsTypes.IsMath(o.T))
                {
                    g.DrawRectangle(p, cx - 52, cy - 15, 104, 30);
                    string op = o.T == ModbusStudioText.T(0x21E6) ? ModbusStudioText.T(0x905E) + DisplayAddr(o.B)
                        : DisplayAddr(o.B) + ModbusStudioText.T(0x144) + LsTypes.MathOp(o.T) + ModbusStudioText.T(0x144) + DisplayAddr(o.C);
                    using (SolidBrush b = new SolidBrush(lit ? CLive : CLabel))
                        g.DrawString(op, FAddrSmall, b, new RectangleF(cx - 50, cy - 13, 100, 26), AddrFmt);
                }
                else if (LsTypes.IsBox(o.T))
                {
                    bool isCounter = LsTypes.IsCounter(o.T);
                    g.DrawRectangle(p, cx - 40, cy - 15, 80, 30);
                    using (SolidBrush b = new SolidBrush(lit ? CLive : CLabel))
                        g.DrawString(o.T, FLbl, b, new RectangleF(cx - 40, cy - 14, 80, 16), Center);
                    using (SolidBrush b = new SolidBrush(CSub))
                        g.DrawString(isCounter ? ModbusStudioText.T(0x9066) + (o.P > 0 ? o.P : 1)
                            : (o.P > 0 ? o.P : 1000) + ModbusStudioText.T(0x8072), FSub, b,
                            new RectangleF(cx - 40, cy + 1, 80, 14), Center);
                }
                else
                {
                    g.DrawArc(p, cx - 16, cy - 14, 16, 28, 90, 180);
                    g.DrawArc(p, cx, cy - 14, 16, 28, 270, 180);
                    if (o.T == ModbusStudioText.T(0x21FC) || o.T == ModbusStudioText.T(0x2206))
                        using (SolidBrush b = new SolidBrush(lit ? CLive : CLabel))
                            g.DrawString(o.T == ModbusStudioText.T(0x21FC) ? ModbusStudioText.T(0x45F8) : ModbusStudioText.T(0x2404),
                                FLbl, b, new RectangleF(cx - 10, cy - 10, 20, 20), Center);
                }
            }
            string top;
            string bot;
            Caption(o.A, o.T, out top, out bot);
            if (LsTypes.IsCounter(o.T) && !string.IsNullOrEmpty(o.R))
                bot = bot + ModbusStudioText.T(0x9070) + DisplayAddr(o.R);
            using (SolidBrush b = new SolidBrush(lit ? CLive : CLabel))
                g.DrawString(top, FAddr, b, new RectangleF(cx - 54, cy - 41, 108, 22), AddrFmt);
            using (SolidBrush b = new SolidBrush(CSub))
                g.DrawString(bot, FNum, b, new RectangleF(cx - 60, cy + 15, 120, 21), Center);
        }

        /// <summary>
        /// Focus is taken so keys reach ProcessCmdKey. A fold-square click only toggles folding,
        /// and a miss clears the selection. Shift counts only with the left button, so a
        /// right-click always replaces the selection. The menu opens after the selection moves, so
        /// it acts on the clicked cell.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Canvas_MouseDown(object sender, MouseEventArgs e)
        {
            Focus();
            int fi = FoldHeaderAt(e.Location);
            if (fi >= 0)
            {
                if (_folded.Contains(fi))
                    _folded.Remove(fi);
                else
                    _folded.Add(fi);
                _canvas.Invalidate();
                return;
            }

            CellRef hit = HitAt(e.Location);
            bool shift = e.Button == MouseButtons.Left && (ModifierKeys & Keys.Shift) != 0;

            if (hit == null)
            {
                ClearSelection();
                UpdateStatus();
                _canvas.Invalidate();
                return;
            }

            if (hit.WholeRung)
            {
                ClearSelection();
                _selR = hit.R;
                _selWholeRung = true;
                UpdateStatus();
                _canvas.Invalidate();
                return;
            }

            ApplySelection(hit, shift);
            UpdateStatus();
            _canvas.Invalidate();
            if (e.Button == MouseButtons.Right)
                ShowCellMenu(e.Location);
        }

        /// <summary>
        /// On the blank project a double-click on the wire adds the first contact directly.
        /// Otherwise it selects the clicked cell alone and opens the address picker; whole-rung
        /// hits are ignored.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Canvas_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            if (IsBlankProject() && HitAt(e.Location) != null)
            {
                _selR = 0;
                AddStage();
                return;
            }
            CellRef hit = HitAt(e.Location);
            if (hit == null || hit.WholeRung)
                return;
            ApplySelection(hit, false);
            UpdateStatus();
            _canvas.Invalidate();
            PickAddress();
        }

        /// <summary>
        /// Built anew on every right-click, with entries that depend on the target. Compares get an
        /// operator submenu with the current one checked and an operand menu. Timers get a preset
        /// entry, counters a preset and a reset entry, and math outputs one or two operand menus.
        /// Force entries and branch commands appear only for items. Outputs offer delete only when
        /// they are an extra output, not the rung's main Out. Copy as structured text is always
        /// last.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ShowCellMenu(Point at)
        {
            if (CurrentTarget() == null)
                return;

            if (_cellMenu != null)
                _cellMenu.Dispose();
            ContextMenuStrip m = new ContextMenuStrip();
            _cellMenu = m;
            m.Font = FUi;
            m.Items.Add(new ToolStripMenuItem(ModbusStudioText.T(0x907E), null,
                delegate { PickAddress(); }));
            if (_watchItems.Count > 0)
            {
                ToolStripMenuItem pick = new ToolStripMenuItem(ModbusStudioText.T(0x909C));
                int shown = 0;
                foreach (WatchItem w in _watchItems)
                {
                    if (w == null || string.IsNullOrEmpty(w.Name))
                        continue;
                    // Lists at most the first 40 named watch items.
                    if (++shown > 40)
                        break;
                    string name = w.Name;
                    pick.DropDownItems.Add(name + ModbusStudioText.T(0x90A8) + w.Address + ModbusStudioText.T(0x90B2),
                        null, delegate
                        {
                            SetCurrentAddress(name);
                            AfterEdit();
                            Toast(ModbusStudioText.T(0xFEFC) + name + ModbusStudioText.T(0x8C0));
                        });
                }
                m.Items.Add(pick);
            }
            m.Items.Add(new ToolStripMenuItem(ModbusStudioText.T(0x90B8), null,
                delegate { EditAddressManual(); }));
            LsItem it = CurrentTarget() as LsItem;
            LsOutput oh = CurrentTarget() as LsOutput;
            if (it != null && LsTypes.IsCompare(it.T))
            {
                ToolStripMenuItem cop = new ToolStripMenuItem(ModbusStudioText.T(0x90CA));
                string cur = LsTypes.NormalizeOp(it.Op);
                foreach (string op in LsTypes.CmpOps)
                {
                    string o = op;
                    ToolStripMenuItem it2 = new ToolStripMenuItem(o, null,
                        delegate { SetCompareOp(o); });
                    it2.Checked = cur == o;
                    cop.DropDownItems.Add(it2);
                }
                m.Items.Add(cop);
                m.Items.Add(OperandMenu(ModbusStudioText.T(0x27A0), 2));
            }
            if (oh != null && LsTypes.IsTimer(oh.T))
                m.Items.Add(new ToolStripMenuItem(oh.T + ModbusStudioText.T(0x90D4), null,
                    delegate { EditPreset(); }));
            else if (oh != null && LsTypes.IsCounter(oh.T))
            {
                m.Items.Add(new ToolStripMenuItem(ModbusStudioText.T(0x90EC), null,
                    delegate { EditPreset(); }));
                m.Items.Add(new ToolStripMenuItem(ModbusStudioText.T(0x9102), null,
                    delegate { EditResetAddr(); }));
            }
            else if (oh != null && oh.T == ModbusStudioText.T(0x21E6))
                m.Items.Add(OperandMenu(ModbusStudioText.T(0x2824), 2));
            else if (oh != null && LsTypes.IsMath(oh.T))
            {
                m.Items.Add(OperandMenu(FirstOperandName(oh.T), 2));
                m.Items.Add(OperandMenu(SecondOperandName(oh.T), 3));
            }
            if (oh == null)
            {
                ToolStripMenuItem fc = new ToolStripMenuItem(ModbusStudioText.T(0x9118));
                fc.DropDownItems.Add(ModbusStudioText.T(0x9126), null, delegate { ForceBit(true); });
                fc.DropDownItems.Add(ModbusStudioText.T(0x9130), null, delegate { ForceBit(false); });
                m.Items.Add(fc);
            }
            m.Items.Add(new ToolStripSeparator());
            // Items are offered the item type list and outputs the output type list, both with
            // replace set so the selection is retyped in place.
            foreach (string t in oh != null ? LsTypes.Outputs : LsTypes.Items)
            {
                string ct = t;
                m.Items.Add(ModbusStudioText.T(0x913A) + LsTypes.Name(ct), null,
                    delegate { ChangeType(ct, null, true); });
            }
            if (oh == null && _selSpan >= 0)
            {
                m.Items.Add(new ToolStripSeparator());
                m.Items.Add(ModbusStudioText.T(0x9144), null,
                    delegate { DeleteSelection(); });
                m.Items.Add(ModbusStudioText.T(0x9152), null,
                    delegate { DeleteSpan(); });
            }
            else if (oh == null)
            {
                m.Items.Add(new ToolStripSeparator());
                m.Items.Add(ModbusStudioText.T(0x916A), null,
                    delegate { AddBranch(); });
                m.Items.Add(ModbusStudioText.T(0x9144), null,
                    delegate { DeleteSelection(); });
            }
            else if (oh != null && _selR >= 0 && _selNode >= 0 &&
                     _project.Rungs[_selR].NodeIndexOfOutput(oh) >= 0 &&
                     !ReferenceEquals(oh, _project.Rungs[_selR].Out))
            {
                m.Items.Add(new ToolStripSeparator());
                m.Items.Add(ModbusStudioText.T(0x91AA), null,
                    delegate { DeleteSelection(); });
            }
            m.Items.Add(new ToolStripSeparator());
            m.Items.Add(ModbusStudioText.T(0x91BA), null,
                delegate { CopySt(); });
            m.Show(_canvas, at);
        }

        /// <summary>
        /// Builds the two-row toolbar of 34×28 buttons at Y 5 and Y 39 with thin separators, the
        /// status bar docked at the bottom, and the fill-docked work area holding the AutoScroll
        /// host and canvas. Button images load from the resource file, which ApplyIcons checks. The
        /// canvas size set here is replaced by UpdateCanvasSize once a project is shown.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void InitializeComponent()
        {
            components = new Container();
            ComponentResourceManager resources = new ComponentResourceManager(typeof(LadderEditorControl));
            _top = new Panel();
            _sepTop1 = new Panel();
            _sepTop2 = new Panel();
            _sepBot1 = new Panel();
            _btnNO = new Button();
            _btnNC = new Button();
            _btnRTrig = new Button();
            _btnFTrig = new Button();
            _btnWIRE = new Button();
            _btnCmpGt = new Button();
            _btnCmpEq = new Button();
            _btnCOIL = new Button();
            _btnSET = new Button();
            _btnRST = new Button();
            _btnTON = new Button();
            _btnTOF = new Button();
            _btnCTU = new Button();
            _btnMOVE = new Button();
            _btnADD = new Button();
            _btnAddRung = new Button();
            _btnAddStage = new Button();
            _btnAddBranch = new Button();
            _btnDelBranch = new Button();
            _btnDelRung = new Button();
            _btnUp = new Button();
            _btnDown = new Button();
            _btnDelete = new Button();
            _status = new Panel();
            _lblMsg = new Label();
            _lblStatus = new Label();
            _work = new Panel();
            _editor = new Panel();
            _canvasHost = new Panel();
            _canvas = new Panel();
            _tips = new ToolTip(components);
            _top.SuspendLayout();
            _status.SuspendLayout();
            _work.SuspendLayout();
            _editor.SuspendLayout();
            _canvasHost.SuspendLayout();
            SuspendLayout();

            _top.BackColor = Color.White;
            _top.Controls.Add(_sepTop1);
            _top.Controls.Add(_sepTop2);
            _top.Controls.Add(_sepBot1);
            _top.Controls.Add(_btnNO);
            _top.Controls.Add(_btnNC);
            _top.Controls.Add(_btnRTrig);
            _top.Controls.Add(_btnFTrig);
            _top.Controls.Add(_btnWIRE);
            _top.Controls.Add(_btnCmpGt);
            _top.Controls.Add(_btnCmpEq);
            _top.Controls.Add(_btnCOIL);
            _top.Controls.Add(_btnSET);
            _top.Controls.Add(_btnRST);
            _top.Controls.Add(_btnTON);
            _top.Controls.Add(_btnTOF);
            _top.Controls.Add(_btnCTU);
            _top.Controls.Add(_btnMOVE);
            _top.Controls.Add(_btnADD);
            _top.Controls.Add(_btnAddRung);
            _top.Controls.Add(_btnAddStage);
            _top.Controls.Add(_btnAddBranch);
            _top.Controls.Add(_btnDelBranch);
            _top.Controls.Add(_btnDelRung);
            _top.Controls.Add(_btnUp);
            _top.Controls.Add(_btnDown);
            _top.Controls.Add(_btnDelete);
            _top.Dock = DockStyle.Top;
            _top.Location = new Point(0, 0);
            _top.Name = ModbusStudioText.T(0x91C8);
            _top.Size = new Size(1085, 72);
            _top.TabIndex = 2;

            _sepTop1.BackColor = Color.FromArgb(203, 211, 221);
            _sepTop1.Location = new Point(163, 8);
            _sepTop1.Name = ModbusStudioText.T(0x91D4);
            _sepTop1.Size = new Size(2, 22);
            _sepTop1.TabIndex = 23;

            _sepTop2.BackColor = Color.FromArgb(203, 211, 221);
            _sepTop2.Location = new Point(293, 8);
            _sepTop2.Name = ModbusStudioText.T(0x91E8);
            _sepTop2.Size = new Size(2, 22);
            _sepTop2.TabIndex = 24;

            _sepBot1.BackColor = Color.FromArgb(203, 211, 221);
            _sepBot1.Location = new Point(163, 42);
            _sepBot1.Name = ModbusStudioText.T(0x91FC);
            _sepBot1.Size = new Size(2, 22);
            _sepBot1.TabIndex = 25;

            _btnNO.BackColor = Color.White;
            _btnNO.Image = (Image)resources.GetObject(ModbusStudioText.T(0x9210));
            _btnNO.Location = new Point(8, 5);
            _btnNO.Name = ModbusStudioText.T(0x922C);
            _btnNO.Size = new Size(34, 28);
            _btnNO.TabIndex = 1;
            _tips.SetToolTip(_btnNO, ModbusStudioText.T(0x923C));
            _btnNO.UseVisualStyleBackColor = false;

            _btnNC.BackColor = Color.White;
            _btnNC.Image = (Image)resources.GetObject(ModbusStudioText.T(0x925E));
            _btnNC.Location = new Point(46, 5);
            _btnNC.Name = ModbusStudioText.T(0x927A);
            _btnNC.Size = new Size(34, 28);
            _btnNC.TabIndex = 2;
            _tips.SetToolTip(_btnNC, ModbusStudioText.T(0x928A));
            _btnNC.UseVisualStyleBackColor = false;

            _btnRTrig.BackColor = Color.White;
            _btnRTrig.Image = (Image)resources.GetObject(ModbusStudioText.T(0x92AC));
            _btnRTrig.Location = new Point(84, 5);
            _btnRTrig.Name = ModbusStudioText.T(0x92CE);
            _btnRTrig.Size = new Size(34, 28);
            _btnRTrig.TabIndex = 3;
            _tips.SetToolTip(_btnRTrig, ModbusStudioText.T(0x92E4));
            _btnRTrig.UseVisualStyleBackColor = false;

            _btnFTrig.BackColor = Color.White;
            _btnFTrig.Image = (Image)resources.GetObject(ModbusStudioText.T(0x933E));
            _btnFTrig.Location = new Point(122, 5);
            _btnFTrig.Name = ModbusStudioText.T(0x9360);
            _btnFTrig.Size = new Size(34, 28);
            _btnFTrig.TabIndex = 4;
            _tips.SetToolTip(_btnFTrig, ModbusStudioText.T(0x9376));
            _btnFTrig.UseVisualStyleBackColor = false;

            _btnWIRE.BackColor = Color.White;
            _btnWIRE.Image = (Image)resources.GetObject(ModbusStudioText.T(0x93D0));
            _btnWIRE.Location = new Point(288, 39);
            _btnWIRE.Name = ModbusStudioText.T(0x93F0);
            _btnWIRE.Size = new Size(34, 28);
            _btnWIRE.TabIndex = 5;
            _tips.SetToolTip(_btnWIRE, ModbusStudioText.T(0x9404));
            _btnWIRE.UseVisualStyleBackColor = false;

            _btnCmpGt.BackColor = Color.White;
            _btnCmpGt.Image = (Image)resources.GetObject(ModbusStudioText.T(0x9448));
            _btnCmpGt.Location = new Point(345, 5);
            _btnCmpGt.Name = ModbusStudioText.T(0x946A);
            _btnCmpGt.Size = new Size(34, 28);
            _btnCmpGt.TabIndex = 6;
            _tips.SetToolTip(_btnCmpGt, ModbusStudioText.T(0x9480));
            _btnCmpGt.UseVisualStyleBackColor = false;

            _btnCmpEq.BackColor = Color.White;
            _btnCmpEq.Image = (Image)resources.GetObject(ModbusStudioText.T(0x94DC));
            _btnCmpEq.Location = new Point(305, 5);
            _btnCmpEq.Name = ModbusStudioText.T(0x94FE);
            _btnCmpEq.Size = new Size(34, 28);
            _btnCmpEq.TabIndex = 7;
            _tips.SetToolTip(_btnCmpEq, ModbusStudioText.T(0x9514));
            _btnCmpEq.UseVisualStyleBackColor = false;

            _btnCOIL.BackColor = Color.White;
            _btnCOIL.Image = (Image)resources.GetObject(ModbusStudioText.T(0x9570));
            _btnCOIL.Location = new Point(173, 5);
            _btnCOIL.Name = ModbusStudioText.T(0x9590);
            _btnCOIL.Size = new Size(34, 28);
            _btnCOIL.TabIndex = 8;
            _tips.SetToolTip(_btnCOIL, ModbusStudioText.T(0x95A4));
            _btnCOIL.UseVisualStyleBackColor = false;

            _btnSET.BackColor = Color.White;
            _btnSET.Image = (Image)resources.GetObject(ModbusStudioText.T(0x95E0));
            _btnSET.Location = new Point(211, 5);
            _btnSET.Name = ModbusStudioText.T(0x95FE);
            _btnSET.Size = new Size(34, 28);
            _btnSET.TabIndex = 9;
            _tips.SetToolTip(_btnSET, ModbusStudioText.T(0x9610));
            _btnSET.UseVisualStyleBackColor = false;

            _btnRST.BackColor = Color.White;
            _btnRST.Image = (Image)resources.GetObject(ModbusStudioText.T(0x964E));
            _btnRST.Location = new Point(249, 5);
            _btnRST.Name = ModbusStudioText.T(0x966C);
            _btnRST.Size = new Size(34, 28);
            _btnRST.TabIndex = 10;
            _tips.SetToolTip(_btnRST, ModbusStudioText.T(0x967E));
            _btnRST.UseVisualStyleBackColor = false;

            _btnTON.BackColor = Color.White;
            _btnTON.Image = (Image)resources.GetObject(ModbusStudioText.T(0x96BC));
            _btnTON.Location = new Point(385, 5);
            _btnTON.Name = ModbusStudioText.T(0x96DA);
            _btnTON.Size = new Size(34, 28);
            _btnTON.TabIndex = 11;
            _tips.SetToolTip(_btnTON, ModbusStudioText.T(0x96EC));
            _btnTON.UseVisualStyleBackColor = false;

            _btnTOF.BackColor = Color.White;
            _btnTOF.Image = (Image)resources.GetObject(ModbusStudioText.T(0x973A));
            _btnTOF.Location = new Point(423, 5);
            _btnTOF.Name = ModbusStudioText.T(0x9758);
            _btnTOF.Size = new Size(34, 28);
            _btnTOF.TabIndex = 12;
            _tips.SetToolTip(_btnTOF, ModbusStudioText.T(0x976A));
            _btnTOF.UseVisualStyleBackColor = false;

            _btnCTU.BackColor = Color.White;
            _btnCTU.Image = (Image)resources.GetObject(ModbusStudioText.T(0x97AE));
            _btnCTU.Location = new Point(461, 5);
            _btnCTU.Name = ModbusStudioText.T(0x97CC);
            _btnCTU.Size = new Size(34, 28);
            _btnCTU.TabIndex = 13;
            _tips.SetToolTip(_btnCTU, ModbusStudioText.T(0x97DE));
            _btnCTU.UseVisualStyleBackColor = false;

            _btnMOVE.BackColor = Color.White;
            _btnMOVE.Image = (Image)resources.GetObject(ModbusStudioText.T(0x9838));
            _btnMOVE.Location = new Point(499, 5);
            _btnMOVE.Name = ModbusStudioText.T(0x9858);
            _btnMOVE.Size = new Size(34, 28);
            _btnMOVE.TabIndex = 14;
            _tips.SetToolTip(_btnMOVE, ModbusStudioText.T(0x986C));
            _btnMOVE.UseVisualStyleBackColor = false;

            _btnADD.BackColor = Color.White;
            _btnADD.Image = (Image)resources.GetObject(ModbusStudioText.T(0x98BE));
            _btnADD.Location = new Point(537, 5);
            _btnADD.Name = ModbusStudioText.T(0x98DC);
            _btnADD.Size = new Size(34, 28);
            _btnADD.TabIndex = 15;
            _tips.SetToolTip(_btnADD, ModbusStudioText.T(0x98EE));
            _btnADD.UseVisualStyleBackColor = false;

            _btnAddRung.BackColor = Color.White;
            _btnAddRung.Image = (Image)resources.GetObject(ModbusStudioText.T(0x993E));
            _btnAddRung.Location = new Point(8, 39);
            _btnAddRung.Name = ModbusStudioText.T(0x9964);
            _btnAddRung.Size = new Size(34, 28);
            _btnAddRung.TabIndex = 16;
            _tips.SetToolTip(_btnAddRung, ModbusStudioText.T(0x997E));
            _btnAddRung.UseVisualStyleBackColor = false;

            _btnAddStage.BackColor = Color.White;
            _btnAddStage.Image = (Image)resources.GetObject(ModbusStudioText.T(0x998A));
            _btnAddStage.Location = new Point(173, 39);
            _btnAddStage.Name = ModbusStudioText.T(0x99B2);
            _btnAddStage.Size = new Size(34, 28);
            _btnAddStage.TabIndex = 17;
            _tips.SetToolTip(_btnAddStage, ModbusStudioText.T(0x99CE));
            _btnAddStage.UseVisualStyleBackColor = false;

            _btnAddBranch.BackColor = Color.White;
            _btnAddBranch.Image = (Image)resources.GetObject(ModbusStudioText.T(0x99F0));
            _btnAddBranch.Location = new Point(211, 39);
            _btnAddBranch.Name = ModbusStudioText.T(0x9A1A);
            _btnAddBranch.Size = new Size(34, 28);
            _btnAddBranch.TabIndex = 18;
            _tips.SetToolTip(_btnAddBranch, ModbusStudioText.T(0x9A38));
            _btnAddBranch.UseVisualStyleBackColor = false;

            _btnDelBranch.BackColor = Color.White;
            _btnDelBranch.Image = (Image)resources.GetObject(ModbusStudioText.T(0x9A98));
            _btnDelBranch.Location = new Point(249, 39);
            _btnDelBranch.Name = ModbusStudioText.T(0x9AC2);
            _btnDelBranch.Size = new Size(34, 28);
            _btnDelBranch.TabIndex = 19;
            _tips.SetToolTip(_btnDelBranch, ModbusStudioText.T(0x9AE0));
            _btnDelBranch.UseVisualStyleBackColor = false;

            _btnDelRung.BackColor = Color.White;
            _btnDelRung.Image = (Image)resources.GetObject(ModbusStudioText.T(0x9B00));
            _btnDelRung.Location = new Point(46, 39);
            _btnDelRung.Name = ModbusStudioText.T(0x9B26);
            _btnDelRung.Size = new Size(34, 28);
            _btnDelRung.TabIndex = 20;
            _tips.SetToolTip(_btnDelRung, ModbusStudioText.T(0x9B40));
            _btnDelRung.UseVisualStyleBackColor = false;

            _btnUp.BackColor = Color.White;
            _btnUp.Image = (Image)resources.GetObject(ModbusStudioText.T(0x9B86));
            _btnUp.Location = new Point(84, 39);
            _btnUp.Name = ModbusStudioText.T(0x770E);
            _btnUp.Size = new Size(34, 28);
            _btnUp.TabIndex = 21;
            _tips.SetToolTip(_btnUp, ModbusStudioText.T(0x9BA2));
            _btnUp.UseVisualStyleBackColor = false;

            _btnDown.BackColor = Color.White;
            _btnDown.Image = (Image)resources.GetObject(ModbusStudioText.T(0x9BAE));
            _btnDown.Location = new Point(122, 39);
            _btnDown.Name = ModbusStudioText.T(0x7726);
            _btnDown.Size = new Size(34, 28);
            _btnDown.TabIndex = 22;
            _tips.SetToolTip(_btnDown, ModbusStudioText.T(0x9BCE));
            _btnDown.UseVisualStyleBackColor = false;

            _btnDelete.BackColor = Color.White;
            _btnDelete.Image = (Image)resources.GetObject(ModbusStudioText.T(0x9BDA));
            _btnDelete.Location = new Point(325, 39);
            _btnDelete.Name = ModbusStudioText.T(0x76EE);
            _btnDelete.Size = new Size(34, 28);
            _btnDelete.TabIndex = 26;
            _tips.SetToolTip(_btnDelete, ModbusStudioText.T(0x9BFE));
            _btnDelete.UseVisualStyleBackColor = false;

            _status.BackColor = Color.White;
            _status.Controls.Add(_lblMsg);
            _status.Controls.Add(_lblStatus);
            _status.Dock = DockStyle.Bottom;
            _status.Location = new Point(0, 647);
            _status.Name = ModbusStudioText.T(0x9C60);
            _status.Size = new Size(1085, 26);
            _status.TabIndex = 1;

            _lblMsg.Dock = DockStyle.Fill;
            _lblMsg.Font = new Font(ModbusStudioText.T(0x45CC), 9f);
            _lblMsg.Location = new Point(300, 0);
            _lblMsg.Name = ModbusStudioText.T(0x9C72);
            _lblMsg.Size = new Size(785, 26);
            _lblMsg.TabIndex = 1;
            _lblMsg.Text = ModbusStudioText.T(0x9C84);
            _lblMsg.TextAlign = ContentAlignment.MiddleRight;

            _lblStatus.Dock = DockStyle.Left;
            _lblStatus.Font = new Font(ModbusStudioText.T(0x45D8), 9f);
            _lblStatus.Location = new Point(0, 0);
            _lblStatus.Name = ModbusStudioText.T(0x9CA4);
            _lblStatus.Size = new Size(300, 26);
            _lblStatus.TabIndex = 0;
            _lblStatus.Text = ModbusStudioText.T(0x9CBC);
            _lblStatus.TextAlign = ContentAlignment.MiddleLeft;

            _work.Controls.Add(_editor);
            _work.Dock = DockStyle.Fill;
            _work.Location = new Point(0, 72);
            _work.Name = ModbusStudioText.T(0x9CF0);
            _work.Size = new Size(1085, 575);
            _work.TabIndex = 0;

            _editor.BackColor = Color.White;
            _editor.Controls.Add(_canvasHost);
            _editor.Dock = DockStyle.Fill;
            _editor.Location = new Point(0, 0);
            _editor.Name = ModbusStudioText.T(0x9CFE);
            _editor.Size = new Size(1085, 575);
            _editor.TabIndex = 0;

            _canvasHost.AutoScroll = true;
            _canvasHost.BackColor = Color.FromArgb(244, 246, 248);
            _canvasHost.Controls.Add(_canvas);
            _canvasHost.Dock = DockStyle.Fill;
            _canvasHost.Location = new Point(0, 0);
            _canvasHost.Name = ModbusStudioText.T(0x9D10);
            _canvasHost.Size = new Size(1085, 575);
            _canvasHost.TabIndex = 1;

            _canvas.BackColor = Color.FromArgb(244, 246, 248);
            _canvas.Location = new Point(0, 0);
            _canvas.Name = ModbusStudioText.T(0x9D2A);
            _canvas.Size = new Size(1085, 609);
            _canvas.TabIndex = 0;

            BackColor = Color.White;
            Controls.Add(_work);
            Controls.Add(_status);
            Controls.Add(_top);
            Font = new Font(ModbusStudioText.T(0x45CC), 9f);
            Name = ModbusStudioText.T(0x9D3C);
            Size = new Size(1085, 673);
            _top.ResumeLayout(false);
            _status.ResumeLayout(false);
            _work.ResumeLayout(false);
            _editor.ResumeLayout(false);
            _canvasHost.ResumeLayout(false);
            ResumeLayout(false);
        }

        /// <summary>
        /// Disposes the designer container, which owns the tooltip, and leaves child controls to
        /// the base class. Static fonts, string formats and cached icons are shared and are not
        /// touched here.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            if (disposing && _cellMenu != null)
                _cellMenu.Dispose();
            base.Dispose(disposing);
        }
    }
}
