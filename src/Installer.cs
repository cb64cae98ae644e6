/*
 * Installs five replacement translation archives, one per episode, next to the game's own pack
 * files, leaving those originals in place. Program.Load reads a JSON manifest and a zip payload
 * from embedded resources. InstallerForm passes them to Engine.Install on a worker thread. Install
 * first locates and hashes every original and payload without writing anything. It then stages
 * temporary copies, swaps them in while backing up any earlier translation, and on failure undoes
 * the applied episodes in reverse order. Main also has a headless self-test mode and a mode that
 * renders the form to a PNG.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

/// <summary>
/// Filled by JavaScriptSerializer, so the field names must match the manifest keys exactly.
/// cartella joined with "Pack" and originale gives the expected location of the original archive,
/// and the two sha256 fields are compared case-insensitively against computed hashes.
/// </summary>
public class Entry { public int episodio; public string cartella, file, sha256, originale, originale_sha256; }

/// <summary>
/// One plan per episode. Existed is recorded before any write and decides whether rollback restores
/// a backup or deletes the new file. Applied becomes true only once the swap has happened, so
/// rollback touches only episodes that actually changed.
/// </summary>
public class Plan { public Entry Entry; public string Target, Backup, Stage; public byte[] Bytes; public bool Existed, Applied; }

public static class Engine {
    /// <summary>
    /// Returns 64 uppercase hex characters with the dashes stripped. Callers compare through Equal,
    /// so manifest hashes may be lowercase.
    /// </summary>
    public static string Hash(byte[] b) {
        using (SHA256 s = SHA256.Create()) return BitConverter.ToString(s.ComputeHash(b)).Replace("-", "");
    }
    /// <summary>
    /// Hashes from a stream, so a large archive is never loaded whole into memory.
    /// </summary>
    public static string FileHash(string p) {
        using (var f = File.OpenRead(p)) using (var s = SHA256.Create()) return BitConverter.ToString(s.ComputeHash(f)).Replace("-", "");
    }
    static bool Equal(string a, string b) { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }
    /// <summary>
    /// Walks from the given folder up through every parent to the drive root and throws if any
    /// level carries the reparse-point attribute.
    /// </summary>
    static void SafeDirectory(string path){
        for(var d=new DirectoryInfo(path); d!=null; d=d.Parent){
            if((d.Attributes & FileAttributes.ReparsePoint)!=0) throw new IOException("Carpeta enlazada no compatible: "+d.FullName);
        }
    }
    /// <summary>
    /// Depth-limited recursive search that appends every match for name. With depth 4 it checks dir
    /// and up to four folder levels below it. It stops once two hits exist, because the caller only
    /// distinguishes zero, one and many.
    /// </summary>
    static void Find(string dir,string name,int depth,List<string> hits){
        if(hits.Count>1)return;
        foreach(var f in Directory.GetFiles(dir,name)) hits.Add(f);
        if(depth==0)return;
        foreach(var d in Directory.GetDirectories(dir)){
            // Non seguire giunzioni, cartelle di backup della traduzione e percorsi negati.
            if((File.GetAttributes(d) & FileAttributes.ReparsePoint)!=0)continue;
            if(Path.GetFileName(d).StartsWith("Backup-Traduzioni-TORVODEX") || Path.GetFileName(d).StartsWith("Backup-Patch-IT"))continue;
            // Subfolders that deny access are skipped, but any other exception propagates to
            // Install and aborts before any write.
            try{Find(d,name,depth-1,hits);}catch(UnauthorizedAccessException){}
            if(hits.Count>1)break;
        }
    }
    /// <summary>
    /// Requires an existing root and exactly five entries with distinct episode numbers. failAt is
    /// the plan index at which a simulated error is thrown to exercise rollback. Returns a summary
    /// string and reports every failure as an IOException.
    /// </summary>
    public static string Install(string root, Entry[] entries, Dictionary<int,byte[]> payload, Action<string> log, int failAt) {
        if(!Directory.Exists(root)) throw new IOException("La carpeta seleccionada no existe.");
        // Normalised to end in exactly one separator so the StartsWith check later cannot match a
        // sibling folder. For example, root "C:\G" becomes "C:\G\", which "C:\G2\Pack" does not
        // start with.
        root = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if(entries.Length!=5 || entries.Select(x=>x.episodio).Distinct().Count()!=5) throw new IOException("Paquete incompleto.");
        SafeDirectory(root);
        var plans = new List<Plan>();
        // Only the path is computed here. Folders are created later, and only for episodes that
        // had an earlier translation. The GUID suffix keeps two runs in the same second apart.
        string backup = Path.Combine(root, "Backup-Traduzioni-TORVODEX", DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0,8));
        foreach(var e in entries) {
            // Every entry must name the same fixed translation file, and an original whose name is
            // built from its own episode number.
            if(e.file != "0_TORVODEX_italiano_beta.ttarch" || e.originale != "1_MonkeyIsland" + e.episodio + "_pc_data.ttarch") throw new IOException("Nombre de archivo del paquete inesperado.");
            var hits = new List<string>();
            string direct = Path.Combine(root, e.cartella, "Pack", e.originale);
            // The expected location wins; the search runs only when that file is absent.
            if(File.Exists(direct)) hits.Add(direct);
            // In caso di spostamenti del gioco con unità o cartelle diverse lo
            // cerchiamo, ma con limite di profondità per non analizzare
            // interi dischi pensando di essere utili.
            else Find(root, e.originale, 4, hits);
            // Zero or several candidates abort the whole run while nothing has been written yet.
            if(hits.Count!=1) throw new IOException("Episodio "+e.episodio+": "+(hits.Count==0?"no encontrado":"se han encontrado varias copias; selecciona una carpeta más específica")+".");
            string dir = Path.GetDirectoryName(Path.GetFullPath(hits[0]));
            SafeDirectory(dir);
            // Runs after SafeDirectory has ruled out linked folders, so the textual prefix
            // comparison reflects where the file really is.
            if(!dir.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new IOException("Ruta fuera de la carpeta seleccionada.");
            if(!Equal(FileHash(hits[0]), e.originale_sha256)) throw new IOException("Episodio "+e.episodio+": versión incompatible; no se ha modificado ningún archivo.");
            if(!payload.ContainsKey(e.episodio) || !Equal(Hash(payload[e.episodio]), e.sha256)) throw new IOException("Datos de la traducción dañados: "+e.episodio);
            string target = Path.Combine(dir, e.file);
            if(File.Exists(target) && (File.GetAttributes(target)&FileAttributes.ReparsePoint)!=0) throw new IOException("Archivo de traducción enlazado no compatible.");
            // This loop only verifies and plans. All writes happen in the next block, so any check
            // failing above leaves the disk untouched. The staging file sits in the same folder as
            // the target.
            plans.Add(new Plan{Entry=e, Target=target, Bytes=payload[e.episodio], Existed=File.Exists(target), Backup=Path.Combine(backup, e.episodio.ToString(), e.file), Stage=Path.Combine(dir, ".TORVODEX-"+Guid.NewGuid().ToString("N")+".tmp")});
            log("Episodio verificado: "+e.episodio+" — "+e.cartella);
        }
        try {
            foreach(var p in plans) {
                // CreateNew throws instead of overwriting if a file with that name already exists.
                using(var o = new FileStream(p.Stage, FileMode.CreateNew, FileAccess.Write)) o.Write(p.Bytes,0,p.Bytes.Length);
                // Re-reads the staged file from disk so a bad write is caught before any target
                // changes.
                if(!Equal(FileHash(p.Stage), p.Entry.sha256)) throw new IOException("Error al verificar la copia temporal.");
            }
            for(int i=0;i<plans.Count;i++) { var p=plans[i];
                if(i==failAt) throw new IOException("Error simulado para comprobar la restauración.");
                // File.Replace moves the staged file onto the target and the old target to the
                // backup path in one call, which needs the backup folder to exist first. Without
                // an earlier file, a plain move is enough.
                if(p.Existed){Directory.CreateDirectory(Path.GetDirectoryName(p.Backup));File.Replace(p.Stage,p.Target,p.Backup);}else File.Move(p.Stage,p.Target);
                // Set before the final hash check, so a mismatch on this episode still gets it
                // rolled back.
                p.Applied=true;
                if(!Equal(FileHash(p.Target),p.Entry.sha256)) throw new IOException("Error en la verificación final.");
                log("Episodio actualizado: "+p.Entry.episodio);
            }
        } catch(Exception ex) {
            var problems=new List<string>();
            // Undoes applied episodes newest first. Copy is used so the backup stays on disk. Each
            // error is collected instead of thrown, so the remaining episodes are still attempted.
            foreach(var p in plans.AsEnumerable().Reverse()) {
                if(!p.Applied)continue;
                try{if(p.Existed)File.Copy(p.Backup,p.Target,true);else File.Delete(p.Target);}catch(Exception rx){problems.Add(p.Target+": "+rx.Message);}
            }
            // When any restore failed, the message names the backup folder and the failing targets
            // so the user can finish by hand.
            throw new IOException(ex.Message+"\r\n"+(problems.Count==0?"Operación cancelada: se ha restaurado el estado anterior.":"La restauración debe completarse desde las copias de seguridad de "+backup+"\r\n"+String.Join("\r\n",problems)),ex);
        }
        finally { foreach(var p in plans) if(File.Exists(p.Stage)) try{File.Delete(p.Stage);}catch{} }
        bool hadOld=plans.Any(x=>x.Existed);
        // The restore list is written only when backups were made. A failure to write it does not
        // undo the finished install.
        if(hadOld) { try { File.WriteAllLines(Path.Combine(backup,"RESTAURACION.txt"),plans.Where(x=>x.Existed).Select(x=>x.Backup+" -> "+x.Target)); } catch {} }
        return "Traducción al español instalada en los cinco episodios.\r\nLos archivos originales del juego no se han modificado." + (hadOld ? "\r\nCopia de seguridad de las traducciones anteriores: "+backup : "");
    }
}

public class InstallerForm : Form {
    TextBox path = new TextBox(), output = new TextBox();
    Button browse = new Button(), install = new Button();
    bool busy;
    public InstallerForm() { 
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        Text = "Tales of Monkey Island — Traducción al español"; ClientSize = new Size(860, 800); MinimumSize = new Size(800, 780); StartPosition = FormStartPosition.CenterScreen; Font = new Font("Segoe UI", 9.5F); AutoScaleMode = AutoScaleMode.Dpi;
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 9, Padding = new Padding(20) };
          // A zero marks the log row, which gets the 100 percent share of the leftover height; the
          // other rows are fixed pixel heights.
          int[] heights = {74,56,146,40,52,160,22,0,30};
          foreach(int h in heights) layout.RowStyles.Add(h == 0 ? new RowStyle(SizeType.Percent, 100) : new RowStyle(SizeType.Absolute, h));
          var header = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
          // Copying into a new Bitmap lets the resource stream and the source image be disposed,
          // since an image made by FromStream needs its stream kept open.
          var icon = new PictureBox { SizeMode = PictureBoxSizeMode.Zoom, Size = new Size(64, 64), Margin = new Padding(0, 6, 16, 0) }; using (var st = Assembly.GetExecutingAssembly().GetManifestResourceStream("patch-icon.png")) using (var im = Image.FromStream(st)) icon.Image = new Bitmap(im);
          var logo = new PictureBox { SizeMode = PictureBoxSizeMode.Zoom, Size = new Size(260, 76) }; using (var st = Assembly.GetExecutingAssembly().GetManifestResourceStream("logo.png")) using (var im = Image.FromStream(st)) logo.Image = new Bitmap(im);
          header.Controls.AddRange(new Control[]{icon,logo});
          layout.Controls.Add(header, 0, 0);
        layout.Controls.Add(new Label { Text="Tales of Monkey Island — Traducción al español\r\nTraducción de aficionados no oficial · Cinco episodios", Dock= DockStyle.Fill, Font=new Font("Segoe UI",11,FontStyle.Bold)},0,1);
        layout.Controls.Add(new Label { Text= "¡Una nueva tripulación de palabras para la aventura de Guybrush!\r\nTraducción y revisión de los textos a cargo de Fan Translation Group.\r\nSelecciona la carpeta de los cinco episodios: se guardará una copia de las traducciones anteriores antes de sustituirlas. Los archivos originales del juego permanecerán intactos.", Dock=DockStyle.Fill},0,2);
        var row=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,RowCount=1}; row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100)); row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,165));
        // Pre-fills a default folder only when it exists on this machine.
        path.Dock=DockStyle.Fill; path.AccessibleName="Carpeta de los juegos"; path.Text=Directory.Exists(@"D:\Tales of Monkey Island")?@"D:\Tales of Monkey Island":"";
        browse.Text="Examinar…"; browse.Dock=DockStyle.Fill; browse.Click+=(s,e)=>{using(var d=new FolderBrowserDialog{Description="Carpeta de los cinco episodios",SelectedPath=path.Text,ShowNewFolderButton=false}) if(d.ShowDialog(this)==DialogResult.OK)path.Text=d.SelectedPath;};
        row.Controls.Add(path,0,0); row.Controls.Add(browse,1,0); layout.Controls.Add(row,0,3);
        var actions=new FlowLayoutPanel{Dock=DockStyle.Fill,WrapContents=false}; install.Text="Instalar / actualizar"; install.Size=new Size(210,46); install.Click+=Run; var close=new Button{Text="Cerrar",Size=new Size(145,46)}; close.Click+=(s,e)=>Close(); actions.Controls.AddRange(new Control[]{install,close}); layout.Controls.Add(actions,0,4);
        layout.Controls.Add(new TextBox{Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Vertical,Dock=DockStyle.Fill,Font=new Font("Segoe UI",9),BackColor=SystemColors.ControlLightLight,Text=
            "AVISO IMPORTANTE\r\nProyecto de aficionados no oficial, sin afiliación ni aprobación de Telltale Games o Lucasfilm. Las marcas y los contenidos originales pertenecen a sus respectivos titulares. La traducción se ofrece gratuitamente, tal como está, sin garantía de compatibilidad ni de ausencia de errores. Antes de instalarla, guarda una copia de tus partidas. Esta versión se ha verificado a nivel de archivos, sin pruebas completas dentro del juego."
        },0,5);
        layout.Controls.Add(new Label{Text="Registro de operaciones",Dock=DockStyle.Fill},0,6);
        output.Dock=DockStyle.Fill; output.Multiline=true; output.ReadOnly=true; output.ScrollBars=ScrollBars.Vertical; layout.Controls.Add(output,0,7);
        var website = new LinkLabel{Text="Fan Translation Group · www.fantranslation.example",AutoSize=true,Anchor=AnchorStyles.Left}; website.LinkClicked+=(s,e)=>{try{Process.Start(new ProcessStartInfo("https://www.fantranslation.example/"){UseShellExecute=true});}catch(Exception ex){MessageBox.Show(this,"No se puede abrir el sitio web\r\n"+ex.Message);}};
        layout.Controls.Add(website,0,8);
        Controls.Add(layout);
    }
    /// <summary>
    /// Refuses to close while an install is running, so the worker is never left mid-swap.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs e) { if(busy)e.Cancel=true; base.OnFormClosing(e); }
    async void Run(object sender,EventArgs args) {
        // Disabling the inputs before the await stops a second run from starting on the same
        // folder.
        busy=true; install.Enabled=browse.Enabled=path.Enabled=false; output.Clear();
        // Read on the UI thread, because the worker started below must not touch controls.
        var selected = path.Text;
        try {
            foreach(var p in Process.GetProcesses()) using(p) if(p.ProcessName.StartsWith("MonkeyIsland10",StringComparison.OrdinalIgnoreCase)) throw new IOException("Cierra los juegos antes de actualizar la traducción.");
            var data = Program.Load();
            // Install calls log from the worker thread; BeginInvoke posts the append to the UI
            // thread without blocking the worker.
            Action<string> log = s => BeginInvoke((Action)(() => output.AppendText(s+"\r\n")));
            // -1 never equals a plan index, so the simulated failure never fires from the form.
            var result = await Task.Run(() => Engine.Install(selected, data.Item1, data.Item2, log, -1));
            output.AppendText(result);
            MessageBox.Show(this,result,"Completado",MessageBoxButtons.OK,MessageBoxIcon.Information);
        } catch(Exception ex) { output.AppendText(ex.Message); MessageBox.Show(this,ex.Message,"Instalación no completada",MessageBoxButtons.OK,MessageBoxIcon.Error);} finally { busy=false; install.Enabled=browse.Enabled=path.Enabled=true; }
    }
}

public static class Program {
    /// <summary>
    /// Reads the manifest, then for each entry reads "&lt;episodio&gt;.ttarch" from the embedded
    /// zip into memory. A repeated episode number makes Add throw. A missing zip entry makes
    /// GetEntry return null, so Open fails.
    /// </summary>
    public static Tuple<Entry[],Dictionary<int,byte[]>> Load() {
        Assembly a=Assembly.GetExecutingAssembly(); Entry[] entries;
        using(var m=new StreamReader(a.GetManifestResourceStream("manifest.json"))) entries = new JavaScriptSerializer().Deserialize<Entry[]>(m.ReadToEnd());
        var files=new Dictionary<int,byte[]>();
        using(var s=a.GetManifestResourceStream("payload.zip")) using(var z=new ZipArchive(s,ZipArchiveMode.Read)) foreach(var e in entries) using(var zs=z.GetEntry(e.episodio+".ttarch").Open()) using(var ms=new MemoryStream()){zs.CopyTo(ms);files.Add(e.episodio,ms.ToArray());}
        return Tuple.Create(entries,files);
    }
    [STAThread]
    public static int Main(string[] args) {
        // Handled before any UI setup. On failure the exception text is written into the given
        // folder and the exit code is 1.
        if(args.Length==2 && args[0]=="--self-test") {
            try { SelfTest.Run(args[1]); return 0; } catch(Exception ex) { File.WriteAllText(Path.Combine(args[1],"ERRORE.txt"),ex.ToString()); return 1; }
        }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // Renders the form invisibly and saves it as a PNG at the second argument, without running
        // a message loop.
        if (args.Length == 2 && args[0] == "--preview") {
            using (var form = new InstallerForm()) {
                form.Opacity = 0;
                form.ShowInTaskbar = false;
                form.Show();
                // Lets pending creation and layout messages run so the captured bitmap shows the
                // finished layout.
                Application.DoEvents();
                form.PerformLayout();
                using (var bmp = new Bitmap(form.Width, form.Height))
                {
                    form.DrawToBitmap(bmp, new Rectangle(0, 0, form.Width, form.Height));
                    bmp.Save(args[1], System.Drawing.Imaging.ImageFormat.Png);
                }
            }
            return 0;
        }
        Application.Run(new InstallerForm());
        return 0;
    }
}
