/*
 * Starts a local Node backend, waits for its ready line, then loads the frontend from that fixed
 * local origin in a WebView2 control. The constructor builds a custom title bar whose buttons and
 * menus send plain command strings to the page through Post. The page sends back theme and
 * folder-pick messages, which OnWebMessage handles. The closing flag is shared by every path:
 * closing the window only hides it to the tray until Quit sets the flag, and each await in startup
 * rechecks the flag so quitting mid-startup stops further work. On Closed, the tray resources and
 * the web view are disposed and the backend process is stopped.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Automation;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Markup;
using System.Windows.Media.Imaging;
using System.Windows.Shell;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using WinForms=System.Windows.Forms;

internal sealed class SolnoVexWindow:Window{
    /// <summary>
    /// The backend must announce this exact origin, and StartLocalBackendAsync only ever returns
    /// it, so appOrigin ends up equal to this value.
    /// </summary>
    const string LocalOrigin="http://127.0.0.1:47831";
    /// <summary>
    /// Read once when the window is constructed, and Text chooses strings by it, so a later UI
    /// culture change does not relabel existing controls.
    /// </summary>
    readonly bool chinese=CultureInfo.CurrentUICulture.TwoLetterISOLanguageName=="zh";
    readonly Button windowSizeButton;
    readonly WebView2 view=new WebView2();
    readonly Grid layout=new Grid();
    readonly WinForms.NotifyIcon tray;
    readonly System.Drawing.Icon trayArtwork;
    Process backendProcess;
    bool closing;
    /// <summary>
    /// The backend, the bundled runtime and the window icon are all located relative to this
    /// directory, two levels above the application base directory.
    /// </summary>
    static string FrontendPath=>Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"..","..","frontend"));
    string appOrigin=LocalOrigin;
    string lastFolder;
    /// <summary>
    /// Set while the folder dialog is open, so a second request that arrives meanwhile is answered
    /// at once instead of opening another picker.
    /// </summary>
    bool pickingFolder;

    /// <summary>
    /// Prefers runtime/node.exe beside the backend folder and otherwise starts a bare node.exe. All
    /// three standard streams are redirected: stdin stays open so StopLocalBackend can close it as
    /// its first stop step.
    /// </summary>
    async Task<string>StartLocalBackendAsync(){
        var server=Path.GetFullPath(Path.Combine(FrontendPath,"..","backend","server.mjs"));
        if(!File.Exists(server))throw new FileNotFoundException();
        var runtimeNode=Path.GetFullPath(Path.Combine(Path.GetDirectoryName(server),"..","runtime","node.exe"));
        var executable=File.Exists(runtimeNode)?runtimeNode:"node.exe";
        var start=new ProcessStartInfo(executable,"\""+server+"\" --desktop"){
            WorkingDirectory=Path.GetDirectoryName(server),
            UseShellExecute=false,
            CreateNoWindow=true,
            WindowStyle=ProcessWindowStyle.Hidden,
            RedirectStandardInput=true,
            RedirectStandardOutput=true,
            RedirectStandardError=true
        };
        backendProcess=Process.Start(start);
        var process=backendProcess;
        // Reading stderr asynchronously keeps its pipe emptied, so backend error output cannot
        // stall the process.
        process.BeginErrorReadLine();
        var ready=process.StandardOutput.ReadLineAsync();
        var timeout=Task.Delay(10000);
        // Only the first stdout line is awaited; if it has not arrived within 10 seconds, startup
        // fails. backendProcess is already set at this point, so the Closed handler still stops
        // the process.
        if(await Task.WhenAny(ready,timeout)!=ready)throw new InvalidOperationException(Text("SolnoVex 本机服务启动超时。","SolnoVex local service startup timed out."));
        var message=await ready;
        // If Quit ran during the wait, the handshake is not checked.
        if(closing)return LocalOrigin;
        if(message!="SOLNOVEX_READY "+LocalOrigin)throw new InvalidOperationException(Text("SolnoVex 本机服务启动失败。请检查 Node.js 版本及端口 47831。","SolnoVex local service could not start. Check the Node.js version and port 47831."));
        // After the handshake, the rest of stdout is copied into Stream.Null so further output
        // keeps flowing out of the pipe.
        process.StandardOutput.BaseStream.CopyToAsync(Stream.Null);
        return LocalOrigin;
    }

    /// <summary>
    /// Clearing the field first makes repeated calls do nothing. Shutdown closes stdin, waits up to
    /// 4 seconds for a clean exit, then kills the process and waits another second. The using
    /// disposes the Process object in every case.
    /// </summary>
    void StopLocalBackend(){
        using(var process=backendProcess){
            backendProcess=null;
            if(process==null||process.HasExited)return;
            try{process.StandardInput.Close();}catch(IOException){}
            // An InvalidOperationException from waiting or killing is swallowed, so window
            // teardown carries on.
            try{if(!process.WaitForExit(4000)){process.Kill();process.WaitForExit(1000);}}catch(InvalidOperationException){}
        }
    }

    string Text(string zh,string en)=>chinese?zh:en;
    public SolnoVexWindow(){
        Title="SolnoVex";
        Width=1260;
        Height=800;
        MinWidth=640;
        MinHeight=480;
        WindowStartupLocation=WindowStartupLocation.CenterScreen;
        SetResourceReference(BackgroundProperty,"ChromeFill");

        // The embedded XAML supplies the styles and brushes, and it must be loaded before any
        // MakeButton or MakeItem call looks up Resources[style]. The earlier background reference
        // is dynamic, so it resolves once this dictionary is set.
        using(var resources=Assembly.GetExecutingAssembly().GetManifestResourceStream("SolnoVex.Chrome.xaml"))Resources=(ResourceDictionary)XamlReader.Load(resources);
        var icon=Path.Combine(FrontendPath,"assets","brand","app.ico");
        if(File.Exists(icon))Icon=BitmapFrame.Create(new Uri(icon));

        // The tray icon is taken from the executable; if that returns null, the NotifyIcon below
        // falls back to the generic application icon.
        trayArtwork=System.Drawing.Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location);
        var trayMenu=new WinForms.ContextMenuStrip();
        trayMenu.Items.Add(Text("打开 SolnoVex","Open SolnoVex"),null,(_,__)=>RestoreFromTray());
        trayMenu.Items.Add(Text("退出 SolnoVex","Quit SolnoVex"),null,(_,__)=>Quit());
        tray=new WinForms.NotifyIcon{
            Icon=trayArtwork??System.Drawing.SystemIcons.Application,
            Text="SolnoVex",
            ContextMenuStrip=trayMenu,
            Visible=true
        };
        // Only a left double-click restores the window; right-click is left to the context menu.
        tray.MouseDoubleClick+=(_,args)=>{
            if(args.Button==WinForms.MouseButtons.Left)RestoreFromTray();
        };

        // CaptionHeight 40 matches the title bar row, so the whole strip drags the window. Its
        // buttons therefore need SetIsHitTestVisibleInChrome, set in MakeButton, to receive
        // clicks.
        WindowChrome.SetWindowChrome(this,new WindowChrome{
            CaptionHeight=40,
            CornerRadius=new CornerRadius(0),
            GlassFrameThickness=new Thickness(0),
            ResizeBorderThickness=new Thickness(6),
            UseAeroCaptionButtons=false
        });

        var titleBar=new Grid{Height=40};
        titleBar.SetResourceReference(BackgroundProperty,"ChromeFill");
        var commands=new StackPanel{Orientation=Orientation.Horizontal,Margin=new Thickness(8,0,0,0)};
        // Commands such as "toggle-sidebar" are interpreted by the page. Post drops them until the
        // web view has initialized.
        var sidebarButton=MakeButton("SidebarButton",null,Text("展开／收起工作区","Toggle workspace"),()=>Post("toggle-sidebar"));
        var sidebarIcon=new System.Windows.Shapes.Path{
            Data=Geometry.Parse("M 2,3 L 16,3 Q 17,3 17,4 L 17,15 Q 17,16 16,16 L 2,16 Q 1,16 1,15 L 1,4 Q 1,3 2,3 Z M 6,3 L 6,16"),
            Width=19,Height=19,StrokeThickness=1.35,StrokeLineJoin=PenLineJoin.Round,Stretch=Stretch.Uniform
        };
        sidebarIcon.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty,"ChromeInk");
        sidebarButton.Content=sidebarIcon;
        commands.Children.Add(sidebarButton);
        commands.Children.Add(MakeMenu(Text("应用","App"),
            MakeItem(Text("新会话","New chat"),()=>Post("new-session")),
            MakeItem(Text("打开本地文件夹…","Open local folder…"),SelectWorkspaceFolder),
            MakeItem(Text("插件","Plugins"),()=>Post("plugins")),
            MakeItem(Text("自动化任务","Tasks"),()=>Post("tasks")),
            MakeItem(Text("设置","Settings"),()=>Post("settings")),
            new Separator(),
            MakeItem(Text("在浏览器中打开","Open in browser"),()=>OpenWebLink(appOrigin)),
            MakeItem(Text("重新加载","Reload"),()=>{if(view.CoreWebView2!=null)view.Reload();}),
            new Separator(),
            MakeItem(Text("隐藏到托盘","Hide to tray"),Hide)));
        commands.Children.Add(MakeMenu(Text("编辑","Edit"),
            MakeEditItem(Text("撤销","Undo"),"Z"),
            MakeEditItem(Text("重做","Redo"),"Y"),
            new Separator(),
            MakeEditItem(Text("剪切","Cut"),"X"),
            MakeEditItem(Text("复制","Copy"),"C"),
            MakeEditItem(Text("粘贴","Paste"),"V"),
            new Separator(),
            MakeEditItem(Text("全选","Select all"),"A"),
            new Separator(),
            MakeItem(Text("聚焦输入框","Focus composer"),()=>Post("focus-composer"))));
        titleBar.Children.Add(commands);

        var captions=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Right};
        captions.Children.Add(MakeButton("CaptionButton","\uE921",Text("最小化","Minimize"),()=>SystemCommands.MinimizeWindow(this)));
        windowSizeButton=MakeButton("CaptionButton","\uE922",Text("最大化","Maximize"),ToggleMaximize);
        captions.Children.Add(windowSizeButton);
        // Close raises the Closing handler below, which hides to the tray instead, unless Quit has
        // already set closing.
        captions.Children.Add(MakeButton("CloseButton","\uE8BB",Text("关闭","Close"),Close));
        titleBar.Children.Add(captions);
        StateChanged+=(_,__)=>UpdateWindowSizeButton();

        layout.RowDefinitions.Add(new RowDefinition{Height=new GridLength(40)});
        layout.RowDefinitions.Add(new RowDefinition{Height=new GridLength(1,GridUnitType.Star)});
        layout.Children.Add(titleBar);
        Grid.SetRow(view,1);
        view.DefaultBackgroundColor=System.Drawing.Color.FromArgb(246,243,234);
        layout.Children.Add(view);
        Content=layout;

        // The handler removes itself before awaiting, so StartAsync runs once even if Loaded fires
        // again after the window is hidden and reshown.
        RoutedEventHandler start=null;
        start=async(_,__)=>{
            Loaded-=start;
            await StartAsync();
        };
        Loaded+=start;
        // Every close not started through Quit is cancelled. The Hide is queued on the dispatcher
        // so it runs after the close request has finished, and it rechecks closing in case Quit
        // ran in between.
        Closing+=(sender,args)=>{
            if(closing)return;
            args.Cancel=true;
            Dispatcher.BeginInvoke(new Action(()=>{if(!closing)Hide();}));
        };
        Closed+=(_,__)=>{
            tray.Visible=false;
            tray.Dispose();
            trayMenu.Dispose();
            if(trayArtwork!=null)trayArtwork.Dispose();
            // The finally stops the backend even if disposing the web view throws.
            try{view.Dispose();}finally{StopLocalBackend();}
        };
    }

    /// <summary>
    /// Works whether the window is hidden, minimized or simply behind others. It does nothing once
    /// quitting has begun.
    /// </summary>
    public void RestoreFromTray(){
        if(closing)return;
        if(!IsVisible)Show();
        if(WindowState==WindowState.Minimized)SystemCommands.RestoreWindow(this);
        Activate();
    }

    /// <summary>
    /// Setting closing before Close lets the Closing handler allow the close, and it tells startup
    /// code still in flight to stop.
    /// </summary>
    public void Quit(){
        if(closing)return;
        closing=true;
        Close();
    }

    Button MakeButton(string style,string content,string label,Action action){
        var button=new Button{Content=content,Style=(Style)Resources[style]};
        AutomationProperties.SetName(button,label);
        ToolTipService.SetToolTip(button,label);
        WindowChrome.SetIsHitTestVisibleInChrome(button,true);
        button.Click+=(_,__)=>action();
        return button;
    }

    /// <summary>
    /// A left click opens the popup by setting IsOpen, placed below the button. The tooltip is
    /// removed because the label is already shown as the button text.
    /// </summary>
    Button MakeMenu(string label,params Control[] items){
        var popup=new ContextMenu{Style=(Style)Resources["ChromeMenu"]};
        foreach(var item in items)popup.Items.Add(item);
        var button=MakeButton("MenuButton",label,label,()=>popup.IsOpen=true);
        popup.PlacementTarget=button;
        popup.Placement=PlacementMode.Bottom;
        button.ContextMenu=popup;
        ToolTipService.SetToolTip(button,null);
        return button;
    }

    MenuItem MakeItem(string label,Action action){
        var item=new MenuItem{Header=label,Style=(Style)Resources["ChromeMenuItem"]};
        item.Click+=(_,__)=>action();
        return item;
    }

    /// <summary>
    /// The Ctrl+key shown is display text only; clicking replays that chord into the page through
    /// SendEditShortcutAsync.
    /// </summary>
    MenuItem MakeEditItem(string label,string key){
        var item=MakeItem(label,async()=>await SendEditShortcutAsync(key));
        item.InputGestureText="Ctrl+"+key;
        return item;
    }

    void ToggleMaximize(){
        if(WindowState==WindowState.Maximized)SystemCommands.RestoreWindow(this);
        else SystemCommands.MaximizeWindow(this);
    }

    void UpdateWindowSizeButton(){
        bool maximized=WindowState==WindowState.Maximized;
        windowSizeButton.Content=maximized?"\uE923":"\uE922";
        string label=Text(maximized?"还原":"最大化",maximized?"Restore":"Maximize");
        AutomationProperties.SetName(windowSizeButton,label);
        ToolTipService.SetToolTip(windowSizeButton,label);
    }

    void Post(string action){
        if(view.CoreWebView2!=null)view.CoreWebView2.PostWebMessageAsString(action);
    }

    void SelectWorkspaceFolder(){SelectWorkspaceFolder(null);}
    void SelectWorkspaceFolder(string requestId){
        // When there is no web view or a picker is already open, a page request still gets a reply
        // with an empty path. Menu-started picks are silently dropped.
        if(view.CoreWebView2==null||pickingFolder){
            if(requestId!=null)Post("folder-result:"+requestId+":");
            return;
        }
        pickingFolder=true;
        try{
            var title=Text("选择文件夹","Select folder");
            // A null or empty result counts as no choice. Only a non-empty path is kept as the
            // starting folder for the next pick.
            var folder=ShellFolders.Pick(new WindowInteropHelper(this).Handle,title,title,lastFolder);
            if(!string.IsNullOrEmpty(folder))lastFolder=folder;
            // Page requests get "folder-result:<id>:<path>", with an empty path when nothing was
            // chosen. Menu picks post "open-workspace:<path>" for any non-null result.
            if(requestId!=null)Post("folder-result:"+requestId+":"+(folder??""));
            else if(folder!=null)Post("open-workspace:"+folder);
        }catch(COMException){
            // A COM failure is reported as folder-error, carrying the request id when there is
            // one.
            if(requestId!=null)Post("folder-error:"+requestId);
            else Post("folder-error");
        }finally{
            // Cleared in finally, so a failed pick does not block later requests.
            pickingFolder=false;
        }
    }

    async Task SendEditShortcutAsync(string key){
        if(view.CoreWebView2==null)return;
        view.Focus();
        // In the DevTools protocol, modifiers 2 means Ctrl. For "C", the fields become key "c",
        // code "KeyC" and windowsVirtualKeyCode 67, the character code of the uppercase letter.
        var eventFields=",\"modifiers\":2,\"key\":\""+key.ToLowerInvariant()+"\",\"code\":\"Key"+key+"\",\"windowsVirtualKeyCode\":"+((int)key[0]).ToString(CultureInfo.InvariantCulture)+"}";
        try{
            // A rawKeyDown followed by a keyUp forms one full key press. An
            // InvalidOperationException from either call is ignored.
            await view.CoreWebView2.CallDevToolsProtocolMethodAsync("Input.dispatchKeyEvent","{\"type\":\"rawKeyDown\""+eventFields);
            await view.CoreWebView2.CallDevToolsProtocolMethodAsync("Input.dispatchKeyEvent","{\"type\":\"keyUp\""+eventFields);
        }catch(InvalidOperationException){}
    }

    async Task StartAsync(){
        try{
            // Missing frontend files fail before any backend process is started.
            if(!File.Exists(Path.Combine(FrontendPath,"index.html")))throw new FileNotFoundException(Text("找不到 SolnoVex 前端目录。","The SolnoVex frontend directory is missing."));
            appOrigin=await StartLocalBackendAsync();
            if(closing)return;
            var options=new CoreWebView2EnvironmentOptions();
            options.Language=CultureInfo.CurrentUICulture.Name;
            // Turns off the browser's translation features for the app page.
            options.AdditionalBrowserArguments="--disable-features=Translate,msEdgeTranslate";
            // The WebView2 profile lives under LocalApplicationData\SolnoVex\WebView2 for the
            // current user.
            var dataFolder=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"SolnoVex","WebView2");
            var environment=await CoreWebView2Environment.CreateAsync(null,dataFolder,options);
            // Each await can outlast a Quit, so closing is checked again before the next step.
            if(closing)return;
            await view.EnsureCoreWebView2Async(environment);
            if(closing)return;
            var browser=view.CoreWebView2;
            browser.Profile.PreferredColorScheme=CoreWebView2PreferredColorScheme.Auto;
            browser.Settings.IsStatusBarEnabled=false;
            browser.Settings.AreBrowserAcceleratorKeysEnabled=false;
            // The desktop marker is set only in documents whose origin equals appOrigin.
            await browser.AddScriptToExecuteOnDocumentCreatedAsync("if (location.origin === '"+appOrigin+"') window.__SOLNOVEX_DESKTOP_ORIGIN__ = location.origin;");
            // Navigation to any other origin is cancelled. Only a user-initiated one is passed to
            // the system browser, and only if it is http or https.
            browser.NavigationStarting+=(sender,args)=>{
                if(IsAppPage(args.Uri))return;
                args.Cancel=true;
                if(args.IsUserInitiated)OpenWebLink(args.Uri);
            };
            // No popup windows are ever created. A user-initiated app URL loads in this view, and
            // any other is opened externally.
            browser.NewWindowRequested+=(sender,args)=>{
                args.Handled=true;
                if(!args.IsUserInitiated)return;
                if(IsAppPage(args.Uri))browser.Navigate(args.Uri);
                else OpenWebLink(args.Uri);
            };
            browser.WebMessageReceived+=OnWebMessage;
            NavigateFrontend();
        }catch(WebView2RuntimeNotFoundException){
            ShowStartupError(Text("SolnoVex 需要 Microsoft Edge WebView2 运行时。","SolnoVex requires the Microsoft Edge WebView2 Runtime."));
        }catch(Exception){
            ShowStartupError(Text("暂时无法打开 SolnoVex。请关闭窗口后重试。","SolnoVex could not start. Close this window and try again."));
        }
    }

    /// <summary>
    /// The query value is the first 8 bytes of the SHA-256 of index.html as 16 lowercase hex
    /// characters, so the URL changes whenever the file's content changes.
    /// </summary>
    void NavigateFrontend(){
        var browser=view.CoreWebView2;
        if(browser==null)return;
        var entry=Path.Combine(FrontendPath,"index.html");
        using(var sha=SHA256.Create())
        {
            var hash=sha.ComputeHash(File.ReadAllBytes(entry));
            var version=BitConverter.ToString(hash,0,8).Replace("-","").ToLowerInvariant();
            browser.Navigate(appOrigin+"/index.html?v="+version);
        }
    }

    bool IsAppPage(string address){
        Uri uri;
        return Uri.TryCreate(address,UriKind.Absolute,out uri)&&uri.GetLeftPart(UriPartial.Authority)==appOrigin;
    }

    static void OpenWebLink(string address){
        Uri uri;
        if(Uri.TryCreate(address,UriKind.Absolute,out uri)&&(uri.Scheme=="https"||uri.Scheme=="http"))
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri){UseShellExecute=true});
    }

    /// <summary>
    /// Messages from pages outside appOrigin are ignored. A non-string message makes
    /// TryGetWebMessageAsString throw ArgumentException, and it is dropped.
    /// </summary>
    void OnWebMessage(object sender,CoreWebView2WebMessageReceivedEventArgs args){
        if(!IsAppPage(args.Source))return;
        string message;
        try{message=args.TryGetWebMessageAsString();}catch(ArgumentException){return;}
        if(message=="theme:dark")SetPalette("#172824","#edeee3","#223631","#43594f","#304b42");
        else if(message=="theme:light")SetPalette("#eceee4","#1b312d","#fffcf5","#d5dacf","#d8e8dc");
        else if(message=="theme:manual-light")SetPalette("#e6edf8","#233450","#fcfdff","#d4deee","#dce7fa");
        else if(message!=null&&Regex.IsMatch(message,"^pick-folder:[a-f0-9-]{36}$"))SelectWorkspaceFolder(message.Substring("pick-folder:".Length));
    }

    /// <summary>
    /// Replaces the five brushes in the window's resources. Elements bound with
    /// SetResourceReference, such as the window and title bar backgrounds and the sidebar icon
    /// stroke, pick up the new colors at once.
    /// </summary>
    void SetPalette(string fill,string ink,string surface,string line,string hover){
        SetBrush("ChromeFill",fill);
        SetBrush("ChromeInk",ink);
        SetBrush("ChromeSurface",surface);
        SetBrush("ChromeLine",line);
        SetBrush("ChromeHover",hover);
    }

    void SetBrush(string key,string color){
        Resources[key]=new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
    }

    /// <summary>
    /// Any startup failure ends the app: after the message box, Quit closes the window, and the
    /// Closed handler stops any backend that was started.
    /// </summary>
    void ShowStartupError(string message){
        if(closing)return;
        MessageBox.Show(this,message,Title,MessageBoxButton.OK,MessageBoxImage.Error);
        Quit();
    }
}
