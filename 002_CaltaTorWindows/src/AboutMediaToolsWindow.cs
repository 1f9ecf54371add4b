/*
 * A window that shows the license texts of the bundled FFmpeg build, saves its source archive
 * after checking it, opens the project site, and switches between the bundled build and one the
 * user picks. Every file action first resolves the bundle folder through Bundle, so missing bundle
 * files are only noticed when a button is used. Errors from button actions are written to the
 * shared feedback label rather than thrown. The closing token is cancelled when the window closes,
 * which stops an inspection or adoption still running in Choose.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using CaltaTor.Windows.Platform;
namespace CaltaTor.Windows;
public sealed class AboutMediaToolsWindow:Window
{
    /// <summary>
    /// SaveSource offers the archive only when the file has exactly this length and this SHA-256
    /// digest in lowercase hex.
    /// </summary>
    public const string SourceFile="caltator-ffmpeg-minimal-source.zip";
    public const string SourceSha256="7c3464ab7bcf8df6c2c09353161e0bb96fbbfd35f94fdf6f18d7edc5e00cca60";
    public const long SourceBytes=18_983_704;
    /// <summary>
    /// Ensure is awaited on every call with no cancellation token, so closing the window does not
    /// stop it; the folder sits at ThirdParty\FFmpeg under the returned root.
    /// </summary>
    private static async Task<string> Bundle()=>Path.Combine(await MediaToolBundle.Ensure(default),"ThirdParty","FFmpeg");
    public AboutMediaToolsWindow(Window owner)
    {
        Owner=owner;Title="Лицензии и исходники — CaltaTor";Width=620;Height=640;MinWidth=420;MinHeight=420;Background=Ui.Background;
        WindowStartupLocation=WindowStartupLocation.CenterOwner;
        var feedback=Ui.Label("",13,Ui.Muted);
        var stack=Ui.Stack(Ui.Label("Видеокомпонент FFmpeg",24,Ui.Text,true),
            Ui.Label("CaltaTor использует программы и библиотеки проекта FFmpeg по лицензии GNU LGPL версии 2.1 или более поздней. Авторы FFmpeg сохраняют права на свой код. Компонент сжатия zlib и код среды MinGW/GCC распространяются на условиях, указанных ниже.",15,Ui.Text),
            Ui.Label("FFmpeg запускается отдельным процессом и использует сопровождающие DLL. Собственную совместимую сборку можно выбрать в настройках «Видеокомпонент». Исходники, инструкции сборки и тексты лицензий штатной сборки входят в поставку CaltaTor.",14,Ui.Muted));
        // Each pair maps a button caption to a file name under the licenses folder; the try/catch
        // keeps failures in the async handler out of the dispatcher and shows them in feedback.
        foreach(var (title,name) in new[]{("GNU LGPL 2.1","FFmpeg-LGPL-2.1.txt"),("Лицензирование FFmpeg","FFmpeg-LICENSE.md"),("Лицензия zlib","zlib-LICENSE.txt"),("MinGW-w64 runtime","MinGW-w64-runtime.txt"),("GCC runtime exception","GCC-RUNTIME-LIBRARY-EXCEPTION-3.1.txt"),("GNU GPL 2 (справочный текст)","GPL-2.0.txt"),("GNU GPL 3 (справочный текст)","GPL-3.0.txt")})
            stack.Children.Add(Ui.Button(title,async()=>{try{await ShowLicense(title,name);}catch(Exception exception){feedback.Text=Ui.Error(exception);}},false));
        stack.Children.Add(Ui.Button("Сохранить исходники штатного FFmpeg",()=>SaveSource(feedback),false));
        stack.Children.Add(Ui.Button("Сайт проекта FFmpeg",()=>{try{Process.Start(new ProcessStartInfo("https://ffmpeg.org/"){UseShellExecute=true});}catch{feedback.Text="Не удалось открыть браузер.";}},false));
        // The selection the publication editor runs: the bundled build, or an own build approved here.
        var choice=Ui.Label("",14,Ui.Text);
        // A session error takes precedence over the profile; with no error and no own profile, the
        // bundled build is reported.
        void ShowChoice(){var session=MediaToolSelection.Default.ReadSession();choice.Text=session.Error??(session.Profile is{}own?"Используется своя сборка: "+own.Directory:"Используется штатная сборка CaltaTor.");}
        ShowChoice();
        stack.Children.Add(choice);
        // The label is refreshed even when Choose is cancelled or fails, because Choose catches
        // its own exceptions.
        stack.Children.Add(Ui.Button("Выбрать свою сборку FFmpeg…",async()=>{await Choose(feedback);ShowChoice();},false));
        // ShowChoice runs after the try block, so the label is refreshed even when UseFactory
        // throws.
        stack.Children.Add(Ui.Button("Вернуть штатную сборку",()=>{try{MediaToolSelection.Default.UseFactory();feedback.Text="";}catch(Exception exception){feedback.Text=Ui.Error(exception);}ShowChoice();},false));
        // This cancellation ends Inspect or Adopt in Choose, and Choose swallows the resulting
        // OperationCanceledException.
        Closed+=(_,_)=>closing.Cancel();
        stack.Children.Add(feedback);stack.Margin=new(24);Content=Ui.Scroll(stack);
    }
    /// <summary>
    /// Field initializers run before the constructor body, so the Closed handler above already sees
    /// this instance.
    /// </summary>
    private readonly CancellationTokenSource closing=new();
    /// <summary>
    /// An own build is inspected (hashes, required programs) and probed, and the user approves
    /// running it before it is adopted.
    /// </summary>
    private async Task Choose(TextBlock feedback)
    {
        var dialog=new OpenFolderDialog{Title="Папка с ffmpeg.exe и ffprobe.exe"};
        // Dismissing the folder dialog leaves the feedback text and the selection unchanged.
        if(dialog.ShowDialog(this)!=true)return;
        try{
            feedback.Text="Проверяем выбранную сборку…";
            var profile=await MediaToolSelection.Inspect(dialog.FolderName,closing.Token);
            // Declining clears the progress text and returns before Adopt, so the inspected
            // profile is discarded.
            if(MessageBox.Show(this,$"Запускать программы из папки «{profile.Directory}» для обработки видео?","Своя сборка FFmpeg",MessageBoxButton.YesNo,MessageBoxImage.Warning)!=MessageBoxResult.Yes){feedback.Text="";return;}
            await MediaToolSelection.Default.Adopt(profile,true,closing.Token);
            feedback.Text="Своя сборка FFmpeg проверена и выбрана.";
        }catch(OperationCanceledException){}
        catch(Exception exception){feedback.Text=Ui.Error(exception);}
    }
    private async Task ShowLicense(string title,string name)
    {
        var root=await Bundle();var path=Path.Combine(root,"licenses",name);
        // Files over 262,144 bytes (256 KiB) are rejected before ReadAllText, which keeps the text
        // loaded into the TextBox bounded; the exception reaches the button handler and is shown
        // in feedback.
        if(!File.Exists(path)||new FileInfo(path).Length>262_144)throw new Core.ClientException("Текст лицензии отсутствует в установке. Переустановите полную версию CaltaTor.");
        var dialog=new Window{Owner=this,Title=title,Width=740,Height=620,MinWidth=400,MinHeight=300,
            Content=new TextBox{Text=File.ReadAllText(path),IsReadOnly=true,TextWrapping=TextWrapping.Wrap,
                VerticalScrollBarVisibility=ScrollBarVisibility.Auto,Background=Ui.Card,Foreground=Ui.Text,Padding=new(20)},
            WindowStartupLocation=WindowStartupLocation.CenterOwner};dialog.ShowDialog();
    }
    private async Task SaveSource(TextBlock feedback)
    {
    try{
        var root=await Bundle();var source=Path.Combine(root,SourceFile);
        // The handle stays open through the hash, the save dialog and the copy, so the bytes
        // copied come from the same handle that was checked.
        await using var input=new FileStream(source,FileMode.Open,FileAccess.Read,FileShare.Read,65536,FileOptions.Asynchronous|FileOptions.SequentialScan);
        // The length test short-circuits, so a file of the wrong size is never hashed.
        if(input.Length!=SourceBytes||Convert.ToHexStringLower(await SHA256.HashDataAsync(input))!=SourceSha256)
            throw new Core.ClientException("Архив исходников отсутствует или повреждён. Переустановите полную версию CaltaTor.");
        var dialog=new SaveFileDialog{Title="Сохранить исходники FFmpeg",Filter="ZIP-архив|*.zip",
            FileName=SourceFile,OverwritePrompt=true};
        if(dialog.ShowDialog(this)==true)
        {
            // Picking the archive's own path gets a message, because the write open below would
            // clash with the read handle above, which allows only shared reading.
            if(Path.GetFullPath(dialog.FileName).Equals(Path.GetFullPath(source),StringComparison.OrdinalIgnoreCase))
            {feedback.Text="Архив уже находится в выбранной папке.";return;}
            // Hashing left the stream at its end, so without this rewind the copy would write an
            // empty file.
            input.Position=0;
            await using(var output=new FileStream(dialog.FileName,FileMode.Create,FileAccess.Write,FileShare.None))
                await input.CopyToAsync(output);
            feedback.Text="Архив исходников сохранён.";
        }
    }catch(Exception exception){feedback.Text=exception is Core.ClientException
        ?exception.Message:"Не удалось сохранить архив исходников. Проверьте установку CaltaTor и выбранную папку.";}
}
}
