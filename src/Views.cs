using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Reflection;
using System.Windows.Forms;

namespace ListEditor {
public sealed class Palette{
 public Color Surface,Canvas,Fore,Muted,Accent,Border,Selected;
 /// <summary>
 /// The warm browns of the print preview: its canvas, sheet and inverted ink. The editor is always
 /// dark (MainForm sets Preferences.Dark), so there is no light palette.
 /// </summary>
 public static Palette Create(bool dark){return new Palette(){Surface=Color.FromArgb(32,29,27),Canvas=Color.FromArgb(24,22,21),Fore=Color.FromArgb(214,206,195),Muted=Color.FromArgb(150,141,130),Accent=Color.FromArgb(226,150,84),Border=Color.FromArgb(74,67,60),Selected=Color.FromArgb(56,50,45)};}
}
public class DarkForm:Form{
 public DarkForm(){Palette p=Palette.Create(true);BackColor=p.Surface;ForeColor=p.Fore;Font=new Font("Segoe UI",11f);MaximizeBox=false;MinimizeBox=false;StartPosition=FormStartPosition.CenterParent;}
 protected override void OnHandleCreated(EventArgs e){base.OnHandleCreated(e);NativeTheme.Window(this);}
 /// <summary>
 /// Mono ignores Close() on a disabled form, which Windows closes; MainForm disables itself before it
 /// closes for an update. A form that owns an open dialog stays as it is.
 /// </summary>
 protected override void WndProc(ref Message m){if(m.Msg==0x10&&!Enabled&&OwnedForms.Length==0)Enabled=true;base.WndProc(ref m);}
 /// <summary>
 /// Mono sizes an AutoSize form without its MinimumSize; this holds the form to it, as Windows does.
 /// </summary>
 protected override void SetBoundsCore(int x,int y,int width,int height,BoundsSpecified specified){base.SetBoundsCore(x,y,Math.Max(width,MinimumSize.Width),Math.Max(height,MinimumSize.Height),specified);}
 public static Button Button(string text,DialogResult result){Button button=new Button(){Text=text,DialogResult=result,Size=new Size(140,44),FlatStyle=FlatStyle.Flat,UseVisualStyleBackColor=false};Tint(button,Palette.Create(true));return button;}
 public static void Style(Form form){Style(form.Controls,Palette.Create(true));}
 static void Style(Control.ControlCollection controls,Palette p){foreach(Control c in controls){if(c is TextBoxBase||c is ComboBox||c is NumericUpDown||c is ListBox){c.BackColor=p.Canvas;c.ForeColor=p.Fore;}if(c is ComboBox)((ComboBox)c).FlatStyle=FlatStyle.Flat;if(c is Button)Tint((Button)c,p);Style(c.Controls,p);}}
 static void Tint(Button b,Palette p){b.BackColor=p.Selected;b.ForeColor=p.Fore;b.FlatAppearance.BorderColor=p.Border;b.FlatAppearance.MouseOverBackColor=p.Border;}
}
public sealed class AppRenderer:ToolStripProfessionalRenderer{
 readonly Palette p; public AppRenderer(Palette palette){p=palette;RoundedEdges=false;}
 void Fill(Graphics g,Rectangle r,Color c){using(SolidBrush b=new SolidBrush(c))g.FillRectangle(b,r);}
 protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e){Fill(e.Graphics,e.AffectedBounds,p.Surface);}
 protected override void OnRenderImageMargin(ToolStripRenderEventArgs e){Fill(e.Graphics,e.AffectedBounds,p.Surface);}
 protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e){if(e.ToolStrip is ToolStripDropDown)using(Pen pen=new Pen(p.Border))e.Graphics.DrawRectangle(pen,0,0,e.ToolStrip.Width-1,e.ToolStrip.Height-1);}
 protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e){Fill(e.Graphics,new Rectangle(Point.Empty,e.Item.Size),e.Item.Selected||e.Item.Pressed?p.Selected:p.Surface);}
 protected override void OnRenderButtonBackground(ToolStripItemRenderEventArgs e){ToolStripButton b=e.Item as ToolStripButton;Fill(e.Graphics,new Rectangle(Point.Empty,e.Item.Size),e.Item.Selected||e.Item.Pressed||(b!=null&&b.Checked)?p.Selected:p.Surface);}
 protected override void OnRenderDropDownButtonBackground(ToolStripItemRenderEventArgs e){OnRenderMenuItemBackground(e);}
 protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e){using(Pen pen=new Pen(p.Border)){Size s=e.Item.Size;if(e.Vertical)e.Graphics.DrawLine(pen,s.Width/2,4,s.Width/2,s.Height-4);else e.Graphics.DrawLine(pen,4,s.Height/2,s.Width-4,s.Height/2);}}
 protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e){e.TextColor=e.Item.Enabled?e.Item.ForeColor:p.Muted;base.OnRenderItemText(e);}
 protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e){e.ArrowColor=p.Fore;base.OnRenderArrow(e);}
 protected override void OnRenderItemCheck(ToolStripItemImageRenderEventArgs e){Rectangle r=e.ImageRectangle;using(Pen pen=new Pen(p.Accent,2f)){e.Graphics.SmoothingMode=SmoothingMode.AntiAlias;e.Graphics.DrawLines(pen,new[]{new Point(r.Left+3,r.Top+r.Height/2),new Point(r.Left+r.Width/2-1,r.Bottom-4),new Point(r.Right-3,r.Top+3)});}}
}
public static class Art{
 /// <summary>
 /// Draws a 24×24 outline symbol; redo is undo mirrored. An unknown name gives an empty image.
 /// </summary>
 public static Image Symbol(string name,Color color){Bitmap image=new Bitmap(24,24);using(Graphics g=Graphics.FromImage(image))using(Pen pen=new Pen(color,2f){StartCap=LineCap.Round,EndCap=LineCap.Round,LineJoin=LineJoin.Round}){g.SmoothingMode=SmoothingMode.AntiAlias;if(name=="redo"){g.TranslateTransform(24,0);g.ScaleTransform(-1,1);}
  switch(name){
   case "new":g.DrawLines(pen,new[]{new Point(14,3),new Point(6,3),new Point(6,21),new Point(19,21),new Point(19,8),new Point(14,3),new Point(14,8),new Point(19,8)});break;
   case "open":g.DrawLines(pen,new[]{new Point(3,19),new Point(3,6),new Point(9,6),new Point(11,9),new Point(20,9),new Point(20,19),new Point(3,19)});g.DrawLine(pen,3,12,20,12);break;
   case "save":g.DrawRectangle(pen,4,4,16,16);g.DrawRectangle(pen,8,4,8,5);g.DrawRectangle(pen,7,13,10,7);break;
   case "undo":case "redo":g.DrawArc(pen,8,8,11,11,-90,180);g.DrawLine(pen,13,8,5,8);g.DrawLine(pen,5,8,9,4);g.DrawLine(pen,5,8,9,12);g.DrawLine(pen,13,19,8,19);break;
   case "find":g.DrawEllipse(pen,4,4,11,11);pen.Width=3f;g.DrawLine(pen,14,14,20,20);break;
   case "print":g.DrawRectangle(pen,7,3,10,6);g.DrawRectangle(pen,3,9,18,8);g.DrawRectangle(pen,7,14,10,7);break;
   case "theme":g.DrawLines(pen,new[]{new Point(5,20),new Point(12,4),new Point(19,20)});g.DrawLine(pen,8,14,16,14);break;
   case "wrap":g.DrawLine(pen,3,6,21,6);g.DrawLine(pen,3,12,17,12);g.DrawArc(pen,14,12,6,6,-90,180);g.DrawLine(pen,17,18,12,18);g.DrawLine(pen,12,18,15,15);g.DrawLine(pen,12,18,15,21);g.DrawLine(pen,3,18,8,18);break;
  }}return image;}
}
/// <summary>
/// MainForm draws each tab in its DrawItem handler; the tabs have the fixed size it sets.
/// </summary>
public sealed class DocumentTabs:TabControl{
 public DocumentTabs(){DrawMode=TabDrawMode.OwnerDrawFixed;SizeMode=TabSizeMode.Fixed;SetStyle(ControlStyles.UserPaint|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);}
 /// <summary>
 /// Mono moves the focus into the control while it removes the focused page, when the selected index
 /// still points past the last tab, and its own handler would then fail; that moment is skipped.
 /// </summary>
 protected override void OnEnter(EventArgs e){if(SelectedIndex<TabCount)base.OnEnter(e);}
 /// <summary>
 /// The whole control is painted here, so the strip behind the tabs and the page frame take the
 /// window's dark colour instead of the system's.
 /// </summary>
 protected override void OnPaint(PaintEventArgs e){e.Graphics.Clear(Parent.BackColor);for(int i=0;i<TabCount;i++){Rectangle r=GetTabRect(i);if(!r.IsEmpty)OnDrawItem(new DrawItemEventArgs(e.Graphics,Font,r,i,i==SelectedIndex?DrawItemState.Selected:DrawItemState.None));}if(Scrolls)ScrollArrows(e.Graphics,Palette.Create(true));}
 /// <summary>
 /// Mono scrolls a strip wider than the control with two 17 px buttons at its top right, which it
 /// paints itself; they are drawn here in the window's colours.
 /// </summary>
 void ScrollArrows(Graphics g,Palette p){using(SolidBrush back=new SolidBrush(p.Selected))using(SolidBrush fore=new SolidBrush(p.Fore))for(int i=0;i<2;i++){int x=Width-34+17*i,d=i==0?-1:1;g.FillRectangle(back,x,1,17,17);g.FillPolygon(fore,new[]{new Point(x+8-2*d,5),new Point(x+8+3*d,9),new Point(x+8-2*d,14)});}}
 /// <summary>
 /// Mono keeps the places of the tabs scrolled off the strip under the first one shown, and lets the
 /// last ones run under its scroll buttons, which are part of the control there, not a window of
 /// their own, and scrolls a tab clicked there into view before MainForm sees the click. Only the
 /// tabs shown whole are drawn and hit, so a click closes the tab it was made on.
 /// </summary>
 public new Rectangle GetTabRect(int index){Rectangle r=base.GetTabRect(index);return index<FirstShown||Scrolls&&r.Right>Width-34?Rectangle.Empty:r;}
 static readonly PropertyInfo slider=typeof(TabControl).GetProperty("ShowSlider",BindingFlags.Instance|BindingFlags.NonPublic),sliderPosition=typeof(TabControl).GetProperty("SliderPos",BindingFlags.Instance|BindingFlags.NonPublic);
 bool Scrolls{get{return slider!=null&&(bool)slider.GetValue(this,null);}} int FirstShown{get{return sliderPosition==null?0:(int)sliderPosition.GetValue(this,null);}}
 /// <summary>
 /// Mono keeps the selected index when the selected page is removed and isn't the last one, but
 /// shows no page for it; selecting it again brings its page up.
 /// </summary>
 protected override void OnControlRemoved(ControlEventArgs e){base.OnControlRemoved(e);if(e.Control.Visible&&SelectedIndex>=0&&SelectedIndex<TabCount&&!SelectedTab.Visible){int index=SelectedIndex;SelectedIndex=-1;SelectedIndex=index;}}
}
public sealed class DocumentPage:TabPage{ public DocumentPage(string title):base(title){} }
public class PlainTextBox:RichTextBox{
 public PlainTextBox(){BorderStyle=BorderStyle.None;DetectUrls=false;HideSelection=false;AcceptsTab=true;}
 /// <summary>
 /// Only the clipboard's text is inserted, so formatting copied elsewhere never reaches the document.
 /// A clipboard that Mono fails to read (it takes another program's HTML or RTF for data of its own
 /// and can't deserialize it, or gets a large text in pieces it can't join) holds no text here.
 /// </summary>
 public void PastePlain(){if(ReadOnly)return;string text=null;try{if(Clipboard.ContainsText())text=Clipboard.GetText();}catch(Exception){}if(text!=null)SelectedText=text;}
 /// <summary>
 /// Mono's RichTextBox counts each selected line break twice here, while Text, SelectionStart and
 /// Select count it once; the selected text's own length is the count in the text's characters.
 /// </summary>
 public new int SelectionLength{get{return SelectedText.Length;}set{base.SelectionLength=value;}}
 /// <summary>
 /// Mono's Select carries the old selection's length into the new start and then may select nothing
 /// (after "\n" was selected, Select(1,2) on "a\na" is empty); the selection is cleared first.
 /// </summary>
 public new void Select(int start,int length){base.SelectionLength=0;base.Select(start,length);}
 protected override bool ProcessCmdKey(ref Message msg,Keys keyData){if(keyData==(Keys.Control|Keys.V)||keyData==(Keys.Shift|Keys.Insert)){PastePlain();return true;}return base.ProcessCmdKey(ref msg,keyData);}
}
public sealed class EditorSurface:Panel{
 public readonly PlainTextBox Editor=new PlainTextBox(){Dock=DockStyle.Fill}; readonly LineNumbers numbers;
 public EditorSurface(){Dock=DockStyle.Fill;numbers=new LineNumbers(Editor);Controls.Add(Editor);Controls.Add(numbers);Editor.HandleCreated+=(sender,e)=>NativeTheme.Scrollbars(Editor);}
 /// <summary>
 /// The font is set before the zoom, since a new font resets the editor's zoom. Restyling goes
 /// through WithoutUndo so that Ctrl+Z never undoes a colour or font change.
 /// </summary>
 public void Apply(Preferences preferences,Palette palette){NativeTheme.Scrollbars(Editor);BackColor=palette.Canvas;numbers.BackColor=palette.Surface;numbers.ForeColor=palette.Muted;numbers.Visible=preferences.LineNumbers;NativeTheme.WithoutUndo(Editor,()=>{Editor.Font=new Font(preferences.FontName,preferences.FontSize);Editor.BackColor=palette.Canvas;Editor.ForeColor=palette.Fore;});Editor.WordWrap=preferences.WordWrap;Editor.ZoomFactor=preferences.Zoom;numbers.Invalidate();}
 sealed class LineNumbers:Control{
  readonly PlainTextBox editor;
  public LineNumbers(PlainTextBox editor){this.editor=editor;Dock=DockStyle.Left;Width=64;DoubleBuffered=true;editor.VScroll+=(s,e)=>Invalidate();editor.TextChanged+=(s,e)=>Invalidate();editor.Resize+=(s,e)=>Invalidate();editor.SelectionChanged+=(s,e)=>Invalidate();}
  /// <summary>
  /// Numbers the text's own lines, so a wrapped line keeps one number on its first visual row.
  /// </summary>
  protected override void OnPaint(PaintEventArgs e){e.Graphics.Clear(BackColor);string text=editor.Text;int first=editor.GetCharIndexFromPosition(Point.Empty),last=editor.GetCharIndexFromPosition(new Point(0,editor.ClientSize.Height));int line=1;for(int i=0;i<first&&i<text.Length;i++)if(text[i]=='\n')line++;using(Font font=new Font(editor.Font.FontFamily,editor.Font.Size*editor.ZoomFactor)){for(int i=first;i<=last&&i<=text.Length;i++){if(i==0||text[i-1]=='\n'){int y=editor.GetPositionFromCharIndex(i).Y;TextRenderer.DrawText(e.Graphics,line.ToString(),font,new Rectangle(0,y,Width-10,font.Height),ForeColor,TextFormatFlags.Right);}if(i<text.Length&&text[i]=='\n')line++;}}}
 }
}
public sealed class DarkFontDialog:DarkForm{
 readonly string initial; readonly ListBox families=new ListBox(){Location=new Point(24,24),Size=new Size(300,330),IntegralHeight=false}; readonly NumericUpDown size=new NumericUpDown(){Minimum=8,Maximum=48,DecimalPlaces=1,Increment=.5M,Location=new Point(348,56),Width=150}; readonly Label sample=new Label(){Text="Лист · AaBbЯя 123",Location=new Point(348,110),Size=new Size(300,244)};
 /// <summary>
 /// A font that is not installed stays selected by name, so confirming keeps it.
 /// </summary>
 public string SelectedFontName{get{return families.SelectedItem as string??initial;}} public float SelectedSize{get{return (float)size.Value;}}
 public DarkFontDialog(string fontName,float fontSize){initial=fontName;Text="Шрифт — Лист";ClientSize=new Size(680,440);FormBorderStyle=FormBorderStyle.FixedDialog;ShowInTaskbar=false;foreach(FontFamily family in FontFamily.Families)families.Items.Add(family.Name);families.SelectedItem=fontName;size.Value=(decimal)Math.Max(8f,Math.Min(48f,fontSize));families.SelectedIndexChanged+=delegate{Preview();};size.ValueChanged+=delegate{Preview();};Controls.Add(new Label(){Text="Размер, пт",AutoSize=true,Location=new Point(348,24)});Button confirm=Button("Применить",DialogResult.OK);confirm.Location=new Point(516,376);Button cancel=Button("Отмена",DialogResult.Cancel);cancel.Location=new Point(362,376);Controls.AddRange(new Control[]{families,size,sample,confirm,cancel});AcceptButton=confirm;CancelButton=cancel;Style(this);Preview();}
 void Preview(){sample.Font=new Font(SelectedFontName,SelectedSize);}
}
public sealed class AboutDialog:DarkForm{
 public AboutDialog(){Text="О программе — Лист";ClientSize=new Size(480,260);FormBorderStyle=FormBorderStyle.FixedDialog;ShowInTaskbar=false;Controls.Add(new Label(){Text="Лист",Font=new Font("Segoe UI Semibold",22f),AutoSize=true,Location=new Point(24,20)});Controls.Add(new Label(){Text="Текстовый редактор с вкладками\nВерсия "+UpdateService.DisplayVersion+"\n© Pellatec Studio",AutoSize=true,Location=new Point(26,84)});Button close=Button("Закрыть",DialogResult.Cancel);close.Location=new Point(316,192);Controls.Add(close);AcceptButton=close;CancelButton=close;}
}
}
