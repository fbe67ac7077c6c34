/*
 * Runs the editor as a single instance for each executable path. A named mutex marks the first
 * instance, which listens on a named pipe. Later launches send their file paths through that pipe
 * and exit. With --apply-update and a stage folder, it runs only the update step.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace ListEditor {
    static class Program {
        [STAThread] static void Main(string[] args){
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException+=(sender,e)=>DarkMessage.Show("Не удалось выполнить действие.\n\n"+e.Exception.Message,"Лист",MessageBoxButtons.OK,MessageBoxIcon.Error);
            if(args.Length==2&&args[0]=="--apply-update"){
                UpdateInstaller.Apply(args[1]);
                return;
            }
            // Paths are made absolute so that the running instance, whatever its working
            // directory, opens the same files. A path that cannot be resolved is passed on as
            // given.
            string[] files=args.Select(path=>{
                try { return Path.GetFullPath(path); } catch { return path; }
            }).ToArray();
            string suffix;
            // The names come from the lowercased executable path, so separate installations run
            // separately, while case variants of one path share an instance.
            using(var sha=SHA256.Create()) suffix=BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(Application.ExecutablePath.ToLowerInvariant()))).Replace("-","").Substring(0,24);
            string pipeName="ListEditor_"+suffix;bool created;
            using(var mutex=new Mutex(true,"Local\\"+pipeName,out created)){
                if(!created){
                    // Sends an Int32 count and then each path as a length-prefixed UTF-8 string.
                    // If no server answers within 2.5 seconds, the user is told to open the file
                    // by hand.
                    try{using(var client=new NamedPipeClientStream(".",pipeName,PipeDirection.Out)){client.Connect(2500);using(var writer=new BinaryWriter(client,Encoding.UTF8)){writer.Write(files.Length);foreach(string file in files)writer.Write(file);}}}
                    catch{DarkMessage.Show("Редактор уже запущен. Переключитесь на его окно и откройте файл через Ctrl+O.","Лист");}
                    return;
                }
                var form=new MainForm(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"Data"),files);
                form.Shown+=delegate{
                    // The listener starts on Shown so the form's handle exists for BeginInvoke. It
                    // serves one client at a time, drops counts outside 0 to 100, and after any
                    // error waits 250 ms and retries until the form is disposed.
                    var listener=new Thread(()=>{while(!form.IsDisposed){try{using(var server=new NamedPipeServerStream(pipeName,PipeDirection.In,1)){server.WaitForConnection();int count;using(var reader=new BinaryReader(server,Encoding.UTF8)){count=reader.ReadInt32();if(count<0||count>100)continue;var incoming=new string[count];for(int i=0;i<count;i++)incoming[i]=reader.ReadString();form.BeginInvoke((Action)delegate{if(form.WindowState==FormWindowState.Minimized)form.WindowState=FormWindowState.Normal;form.Show();form.Activate();foreach(string path in incoming)form.OpenPath(path,null);});}}}catch{if(form.IsDisposed)break;Thread.Sleep(250);}}}){IsBackground=true};
                    listener.Start();
                };
                Application.Run(form);
            }
        }
    }
}
