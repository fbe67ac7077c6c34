/*
 * Provides dark-themed parts of a Windows Forms text editor: a find-and-replace bar, a
 * per-document record, native calls that darken window frames and scrollbars or wrap an edit in a
 * rich text box's COM interface, and dialogs for messages, page setup and printer choice. FindBar
 * does no searching itself; it raises events carrying a direction or replace-all flag, and its
 * owner writes the outcome into Result. FindBar gets its colors only when Apply is called. The
 * dialogs derive from DarkForm and build all their controls in the constructor, and callers read
 * the chosen values from public members after ShowDialog.
 */
using System;
using System.Drawing;
using System.Drawing.Printing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ListEditor {
/// <summary>
/// Two-row bar docked at the top and hidden at first, whose owner must show it and subscribe to its
/// events.
/// </summary>
public sealed class FindBar : UserControl{
 /// <summary>
 /// The bool of FindRequested is true for a backward search; the bool of ReplaceRequested is true
 /// for replace-all.
 /// </summary>
 public event Action<bool> FindRequested; public event Action<bool> ReplaceRequested; public event Action CloseRequested;
 public readonly TextBox Query=new TextBox(){Width=280,AccessibleName="Найти текст"}; public readonly TextBox Replacement=new TextBox(){Width=280,AccessibleName="Заменить на"};
 public readonly CheckBox MatchCase=new CheckBox(){Text="Aa",Appearance=Appearance.Button,FlatStyle=FlatStyle.Flat,AutoSize=true,AccessibleName="Учитывать регистр"};
 public readonly CheckBox WholeWord=new CheckBox(){Text="Слово",Appearance=Appearance.Button,FlatStyle=FlatStyle.Flat,AutoSize=true,AccessibleName="Слово целиком"};
 public readonly CheckBox RegexMode=new CheckBox(){Text=".*",Appearance=Appearance.Button,FlatStyle=FlatStyle.Flat,AutoSize=true,AccessibleName="Регулярное выражение"};
 /// <summary>
 /// Result is cleared whenever the query text changes, so a count or message shown there never
 /// describes an older query.
 /// </summary>
 public readonly Label Result=new Label(){AutoSize=true,Margin=new Padding(12,8,0,0)}; readonly FlowLayoutPanel row1=new FlowLayoutPanel(){Dock=DockStyle.Top,Height=44,WrapContents=false}, row2=new FlowLayoutPanel(){Dock=DockStyle.Fill,WrapContents=false};
 /// <summary>
 /// The ↑ button raises FindRequested(true) and ↓ raises FindRequested(false). row2 is added before
 /// row1 because docking runs through the child collection from last to first, so the Top row
 /// claims its strip before the Fill row takes the remaining space.
 /// </summary>
 public FindBar(){Dock=DockStyle.Top;Height=104;Padding=new Padding(14,7,10,5);Visible=false;Query.Margin=Replacement.Margin=new Padding(3,3,6,3);row1.Controls.Add(new Label(){Text="Найти",Width=94,Height=36,Padding=new Padding(0,5,0,0)});row1.Controls.Add(Query);row1.Controls.Add(Button("↑","Предыдущее совпадение",()=>{if(FindRequested!=null)FindRequested(true);},36));row1.Controls.Add(Button("↓","Следующее совпадение",()=>{if(FindRequested!=null)FindRequested(false);},36));row1.Controls.Add(MatchCase);row1.Controls.Add(WholeWord);row1.Controls.Add(RegexMode);row1.Controls.Add(Button("Закрыть","Закрыть поиск (Esc)",()=>{if(CloseRequested!=null)CloseRequested();},106));row2.Controls.Add(new Label(){Text="Заменить",Width=94,Height=36,Padding=new Padding(0,5,0,0)});row2.Controls.Add(Replacement);row2.Controls.Add(Button("Заменить","Заменить найденное",()=>{if(ReplaceRequested!=null)ReplaceRequested(false);},120));row2.Controls.Add(Button("Заменить всё","Заменить все совпадения в текущем документе",()=>{if(ReplaceRequested!=null)ReplaceRequested(true);},158));row2.Controls.Add(Result);Controls.Add(row2);Controls.Add(row1);
 // Enter in the query box searches, backward with Shift, matching the ↑ button. Enter in the
 // replacement box replaces one match. Escape in either box closes the bar. SuppressKeyPress stops
 // the single-line boxes from beeping or passing the key on.
 Query.KeyDown+=(sender,e)=>{if(e.KeyCode==Keys.Return){if(FindRequested!=null)FindRequested(e.Shift);e.SuppressKeyPress=true;}if(e.KeyCode==Keys.Escape){if(CloseRequested!=null)CloseRequested();e.SuppressKeyPress=true;}}; Replacement.KeyDown+=(sender,e)=>{if(e.KeyCode==Keys.Return){if(ReplaceRequested!=null)ReplaceRequested(false);e.SuppressKeyPress=true;}if(e.KeyCode==Keys.Escape){if(CloseRequested!=null)CloseRequested();e.SuppressKeyPress=true;}}; Query.TextChanged+=(sender,e)=>{Result.Text="";}; ToolTip tips=new ToolTip();tips.SetToolTip(MatchCase,"Учитывать регистр букв");tips.SetToolTip(WholeWord,"Только слово целиком");tips.SetToolTip(RegexMode,"Регулярные выражения .NET; в замене: $1, $2, ${имя}");}
 /// <summary>
 /// Builds one flat button whose click runs the given action; description becomes the accessible
 /// name.
 /// </summary>
 static Button Button(string text,string description,Action click,int width){Button button=new Button(){Text=text,AccessibleName=description,Width=width,Height=36,FlatStyle=FlatStyle.Flat,Margin=new Padding(3,1,3,1)};button.Click+=(sender,e)=>click();return button;}
 /// <summary>
 /// Colors the bar itself, then every nested control through ApplyChildren.
 /// </summary>
 public void Apply(Palette palette){BackColor=palette.Surface;ForeColor=palette.Fore;ApplyChildren(this,palette);}
 // Mono runs the menu shortcuts here, before the form's ProcessCmdKey; these editing keys stay with the focused box.
 protected override bool ProcessCmdKey(ref Message msg,Keys keyData){if(keyData==(Keys.Control|Keys.A)||keyData==(Keys.Control|Keys.C)||keyData==(Keys.Control|Keys.V)||keyData==(Keys.Control|Keys.X)||keyData==(Keys.Control|Keys.Z))return false;return base.ProcessCmdKey(ref msg,keyData);}
 /// <summary>
 /// Walks the whole tree recursively, so controls inside the two row panels are reached too. Text
 /// boxes take the Canvas color and everything else takes Surface; buttons also get the border and
 /// hover colors.
 /// </summary>
 static void ApplyChildren(Control parent,Palette p){foreach(Control c in parent.Controls){c.ForeColor=p.Fore;c.BackColor=c is TextBox?p.Canvas:p.Surface;Button b=c as Button;if(b!=null){b.FlatAppearance.BorderColor=p.Border;b.FlatAppearance.MouseOverBackColor=p.Selected;}ApplyChildren(c,p);}}
}
public sealed class Document{
 /// <summary>
 /// Id is a 32-digit hex string that is new for each instance. Name falls back to Title when there
 /// is no Path. The Saved fields start equal to the current encoding and newline. SnapshotRevision
 /// starts at -1, so it differs from the initial Revision of 0. Editor requires Surface to be set
 /// first.
 /// </summary>
 public readonly string Id=Guid.NewGuid().ToString("N"); public string Path,Title,EncodingName="UTF-8",NewLine="CRLF",SavedEncoding="UTF-8",SavedNewLine="CRLF",SavedText=""; public byte[] Fingerprint; public bool Dirty,Loading; public long Revision,SnapshotRevision=-1; public string Snapshot; public DocumentPage Page; public EditorSurface Surface; public PlainTextBox Editor{get{return Surface.Editor;}} public string Name{get{return string.IsNullOrEmpty(Path)?Title:System.IO.Path.GetFileName(Path);}}
}
public static class NativeTheme{
 [DllImport("dwmapi.dll")] static extern int DwmSetWindowAttribute(IntPtr window,int attribute,ref int value,int size);[DllImport("uxtheme.dll",CharSet=CharSet.Unicode)] static extern int SetWindowTheme(IntPtr window,string appName,string subIdList); [DllImport("kernel32.dll",CharSet=CharSet.Unicode)] public static extern IntPtr LoadLibrary(string name); [DllImport("user32.dll",CharSet=CharSet.Unicode)] public static extern IntPtr SendMessage(IntPtr window,int message,IntPtr wParam,IntPtr lParam); [DllImport("user32.dll",CharSet=CharSet.Unicode)] static extern IntPtr SendMessage(IntPtr window,int message,IntPtr wParam,out IntPtr lParam);
 /// <summary>
 /// Tries attribute 20 and, only if that call returns nonzero, attribute 19. It then sets two more
 /// attributes to the dark palette's Surface and Border colors, converted with
 /// ColorTranslator.ToWin32; their results are ignored.
 /// </summary>
 public static void Window(Form form){int enabled=1;if(DwmSetWindowAttribute(form.Handle,20,ref enabled,4)!=0)DwmSetWindowAttribute(form.Handle,19,ref enabled,4);int background=ColorTranslator.ToWin32(Palette.Create(true).Surface);DwmSetWindowAttribute(form.Handle,35,ref background,4);int border=ColorTranslator.ToWin32(Palette.Create(true).Border);DwmSetWindowAttribute(form.Handle,34,ref border,4);}
 /// <summary>
 /// Does nothing until the handle exists, because reading Handle earlier would create it.
 /// </summary>
 public static void Scrollbars(Control c){if(c.IsHandleCreated)SetWindowTheme(c.Handle,"DarkMode_Explorer",null);}
 [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int UndoCall(IntPtr document,int count,IntPtr actual);
 /// <summary>
 /// Fetches a COM interface from the editor by message and queries it for the given interface id.
 /// It calls the function at vtable index 22 with one value before update and with another value in
 /// finally. update still runs when no interface is obtained. If the first call fails,
 /// ThrowExceptionForHR skips update, but finally still makes the second call and releases both
 /// references.
 /// </summary>
 public static void WithoutUndo(RichTextBox editor,Action update){IntPtr unknown=IntPtr.Zero,undo=IntPtr.Zero;UndoCall call=null;try{SendMessage(editor.Handle,0x43C,IntPtr.Zero,out unknown);if(unknown!=IntPtr.Zero){Guid id=new Guid("8CC497C0-A1DF-11CE-8098-00AA0047BE5D");if(Marshal.QueryInterface(unknown,ref id,out undo)==0){IntPtr table=Marshal.ReadIntPtr(undo);call=(UndoCall)Marshal.GetDelegateForFunctionPointer(Marshal.ReadIntPtr(table,22*IntPtr.Size),typeof(UndoCall));Marshal.ThrowExceptionForHR(call(undo,-9999995,IntPtr.Zero));}}update();}finally{if(call!=null)call(undo,-9999994,IntPtr.Zero);if(undo!=IntPtr.Zero)Marshal.Release(undo);if(unknown!=IntPtr.Zero)Marshal.Release(unknown);}}
}
public static class DarkMessage{
 /// <summary>
 /// Convenience overloads that default to no owner, an OK button, no icon and the first button as
 /// default.
 /// </summary>
 public static DialogResult Show(string text,string title){return Show(null,text,title,MessageBoxButtons.OK,MessageBoxIcon.None,MessageBoxDefaultButton.Button1);} public static DialogResult Show(string text,string title,MessageBoxButtons buttons,MessageBoxIcon icon){return Show(null,text,title,buttons,icon,MessageBoxDefaultButton.Button1);} public static DialogResult Show(IWin32Window owner,string text,string title){return Show(owner,text,title,MessageBoxButtons.OK,MessageBoxIcon.None,MessageBoxDefaultButton.Button1);} public static DialogResult Show(IWin32Window owner,string text,string title,MessageBoxButtons buttons,MessageBoxIcon icon){return Show(owner,text,title,buttons,icon,MessageBoxDefaultButton.Button1);}
 public static DialogResult Show(IWin32Window owner,string text,string title,MessageBoxButtons buttons,MessageBoxIcon icon,MessageBoxDefaultButton defaultButton){
  using(DarkForm dialog=new DarkForm()){dialog.Text=title;dialog.FormBorderStyle=FormBorderStyle.FixedDialog;dialog.ShowInTaskbar=false;dialog.Padding=new Padding(24,20,24,16);
   // Text is measured at width 648 inside the 700-wide client, and the body height is clamped to
   // 110–580. For example, a measured 40 gives 64, raised to 110, for a client height of 204.
   int measured=TextRenderer.MeasureText(text,dialog.Font,new Size(648,0),TextFormatFlags.WordBreak).Height,height=Math.Max(110,Math.Min(580,measured+24));dialog.ClientSize=new Size(700,height+94);
   PlainTextBox body=new PlainTextBox(){Text=text,ReadOnly=true,Dock=DockStyle.Fill,Font=dialog.Font,TabStop=false,BackColor=dialog.BackColor,ForeColor=dialog.ForeColor,AccessibleName="Сообщение"};
   FlowLayoutPanel bottom=new FlowLayoutPanel(){Dock=DockStyle.Bottom,Height=54,FlowDirection=FlowDirection.RightToLeft,WrapContents=false};
   // Only YesNo, YesNoCancel and OKCancel keep their own buttons; every other MessageBoxButtons
   // value gets a single OK.
   DialogResult[] choices=buttons==MessageBoxButtons.YesNo?new[]{DialogResult.Yes,DialogResult.No}:buttons==MessageBoxButtons.YesNoCancel?new[]{DialogResult.Yes,DialogResult.No,DialogResult.Cancel}:buttons==MessageBoxButtons.OKCancel?new[]{DialogResult.OK,DialogResult.Cancel}:new[]{DialogResult.OK};
   // The panel flows right to left and the loop adds the last choice first, so buttons read left
   // to right in the order of choices, such as Yes, No, Cancel. With a single OK button, Escape
   // also returns OK.
   Button[] buttonsByResult=new Button[choices.Length];for(int i=choices.Length-1;i>=0;i--){DialogResult result=choices[i];string label=result==DialogResult.Yes?"Да":result==DialogResult.No?"Нет":result==DialogResult.Cancel?"Отмена":"Понятно";buttonsByResult[i]=DarkForm.Button(label,result);bottom.Controls.Add(buttonsByResult[i]);if(result==DialogResult.Cancel||result==DialogResult.OK)dialog.CancelButton=buttonsByResult[i];}
   // Button1, Button2 and Button3 are 0, 256 and 512, so dividing by 256 gives an index. That
   // index is clamped to the buttons that exist, so Button3 on a YesNo dialog selects No.
   int preferred=Math.Min(choices.Length-1,(int)defaultButton/256);dialog.AcceptButton=buttonsByResult[preferred];dialog.Controls.Add(body);dialog.Controls.Add(bottom);
   // Focus is set once the dialog is shown, so Enter and the initial focus land on the default
   // button rather than on the body.
   dialog.Shown+=(sender,e)=>{buttonsByResult[preferred].Focus();};return owner==null?dialog.ShowDialog():dialog.ShowDialog(owner);}
 }
}
public sealed class DarkPageSetup:DarkForm{
 /// <summary>
 /// The dialog edits a clone, so the caller's PageSettings is changed only by taking Settings back
 /// after confirming.
 /// </summary>
 public PageSettings Settings; public DarkPageSetup(PageSettings settings){Settings=(PageSettings)settings.Clone();Text="Параметры страницы — Лист";ClientSize=new Size(560,410);FormBorderStyle=FormBorderStyle.FixedDialog;
  // The paper size is matched by name, since Mono lists every printer paper with RawKind 0. If
  // nothing matches, no item is selected and confirming keeps the current paper size.
  ComboBox paper=new ComboBox(){DropDownStyle=ComboBoxStyle.DropDownList,Location=new Point(220,30),Width=310};foreach(PaperSize size in Settings.PrinterSettings.PaperSizes)paper.Items.Add(size);paper.DisplayMember="PaperName";for(int i=0;i<paper.Items.Count;i++)if(((PaperSize)paper.Items[i]).PaperName==settings.PaperSize.PaperName)paper.SelectedIndex=i;
  // Index 1 stands for landscape, both here and when confirming.
  ComboBox direction=new ComboBox(){DropDownStyle=ComboBoxStyle.DropDownList,Location=new Point(220,82),Width=310};direction.Items.AddRange(new object[]{"Книжная","Альбомная"});direction.SelectedIndex=settings.Landscape?1:0;
  Controls.Add(new Label(){Text="Размер бумаги",AutoSize=true,Location=new Point(24,35)});Controls.Add(new Label(){Text="Ориентация",AutoSize=true,Location=new Point(24,87)});Controls.Add(paper);Controls.Add(direction);
  // Margins come in hundredths of an inch, ordered left, right, top, bottom, to match the fields
  // array.
  NumericUpDown[] fields=new NumericUpDown[4];int[] values=new[]{settings.Margins.Left,settings.Margins.Right,settings.Margins.Top,settings.Margins.Bottom};string[] names=new[]{"Поле слева, мм","Справа, мм","Сверху, мм","Снизу, мм"};
  // Multiplying by 0.254 turns hundredths of an inch into millimetres (100 → 25.4), clamped to
  // 5–90 mm. A margin of 10 shows as 5 mm, and confirming then writes 20.
  for(int i=0;i<4;i++){Controls.Add(new Label(){Text=names[i],AutoSize=true,Location=new Point(24,149+44*i)});fields[i]=new NumericUpDown(){Minimum=5,Maximum=90,DecimalPlaces=1,Value=Math.Max(5,Math.Min(90,values[i]*.254M)),Location=new Point(220,144+44*i),Width=140};Controls.Add(fields[i]);}
  Button confirm=Button("Применить",DialogResult.OK);confirm.Location=new Point(390,342);Button cancel=Button("Отмена",DialogResult.Cancel);cancel.Location=new Point(236,342);
  // Converting back rounds to the nearest hundredth of an inch (20 mm → 78.74 → 79, shown as
  // 20.1 mm), so confirming again without a change keeps the margin.
  confirm.Click+=(sender,e)=>{if(paper.SelectedItem!=null)Settings.PaperSize=(PaperSize)paper.SelectedItem;Settings.Landscape=direction.SelectedIndex==1;Settings.Margins=new Margins((int)Math.Round(fields[0].Value/.254M),(int)Math.Round(fields[1].Value/.254M),(int)Math.Round(fields[2].Value/.254M),(int)Math.Round(fields[3].Value/.254M));};Controls.Add(confirm);Controls.Add(cancel);AcceptButton=confirm;CancelButton=cancel;Style(this);
 }
}
public sealed class DarkPrintChoice:DarkForm{
 /// <summary>
 /// Copies stays within 1–99, so the cast to short cannot overflow.
 /// </summary>
 public string PrinterName{get{return printers.Text;}} public short Copies{get{return (short)copies.Value;}} readonly ComboBox printers=new ComboBox(){DropDownStyle=ComboBoxStyle.DropDownList,Location=new Point(30,60),Width=520}; readonly NumericUpDown copies=new NumericUpDown(){Minimum=1,Maximum=99,Value=1,Location=new Point(230,119),Width=110};
 /// <summary>
 /// If the default printer name is not in the list, the first installed printer is selected
 /// instead. With no printers, the Print button is disabled.
 /// </summary>
 public DarkPrintChoice(string defaultName){Text="Печать — Лист";ClientSize=new Size(580,260);FormBorderStyle=FormBorderStyle.FixedDialog;foreach(string name in PrinterSettings.InstalledPrinters)printers.Items.Add(name);printers.SelectedItem=defaultName;if(printers.SelectedIndex<0&&printers.Items.Count>0)printers.SelectedIndex=0;Controls.Add(new Label(){Text="Принтер · все страницы документа",AutoSize=true,Location=new Point(30,26)});Controls.Add(new Label(){Text="Количество копий",AutoSize=true,Location=new Point(30,122)});Button confirm=Button("Печатать",DialogResult.OK);confirm.Location=new Point(410,190);confirm.Enabled=printers.Items.Count>0;Button cancel=Button("Отмена",DialogResult.Cancel);cancel.Location=new Point(256,190);Controls.AddRange(new Control[]{printers,copies,confirm,cancel});AcceptButton=confirm;CancelButton=cancel;Style(this);}
}
}
