/*
 * Supplies translated Persian display text and a font to draw it with. Get looks a string up in a
 * fixed table built once when the class is first used, and when there is no entry it returns the
 * text with product-name substitution instead. AlmetiaFonts loads two font files embedded in the
 * assembly into one private collection the first time a font is requested. Its Create method then
 * builds fonts from that collection, or from Tahoma when nothing could be loaded. The two classes
 * share no state.
 */
using System;
using System.Collections.Generic;

namespace MeshCentralRouter
{
    /// <summary>
    /// The only state here is the read-only table, and a Dictionary allows concurrent reads while
    /// nothing writes to it, so Get can be called from any thread once the type has been
    /// initialized.
    /// </summary>
    internal static class PersianTranslations
    {
        /// <summary>
        /// Returns null or empty input unchanged. An exact key match returns the table value;
        /// otherwise the text is returned with product names replaced, e.g. "About MeshCentral
        /// Router" becomes "About روتر torremex".
        /// </summary>
        internal static string Get(string text)
        {
            // This guard must come before the lookup, because Dictionary.TryGetValue throws
            // ArgumentNullException for a null key. Empty input would otherwise miss the table and
            // then pass unchanged through the two Replace calls anyway.
            if (String.IsNullOrEmpty(text)) { return text; }
            string value;
            // The lookup uses the default comparer, so matching is ordinal and case-sensitive. For
            // example, "Cancel" returns its table value, while "cancel" misses and contains no
            // product name, so it comes back unchanged. Leading spaces, ampersands and trailing
            // dots all count, so the key that begins with a space matches only text that begins
            // with that same space.
            if (Values.TryGetValue(text, out value)) { return value; }
            // The longer phrase must be replaced first. If "MeshCentral" went first, "MeshCentral
            // Router" would become "torremex Router" and the Persian word for router would never
            // be inserted.
            return text.Replace("MeshCentral Router", "روتر torremex").Replace("MeshCentral", "torremex");
        }

        /// <summary>
        /// The collection initializer calls Add for every pair while the type initializer runs. A
        /// duplicate key would therefore throw there, and every later call to Get would fail with
        /// TypeInitializationException. Each variant of a label needs its own entry, whether it
        /// adds a "&amp;" access-key marker, a trailing "..." or a leading space, because lookups
        /// are exact. Values keep the {n} placeholders of their keys; for example, "Port {0} to
        /// {1}:{2}" still holds all three in its value, so a String.Format on the result takes the
        /// same arguments. The last two entries map to empty strings, so those texts are cleared
        /// rather than shown.
        /// </summary>
        private static readonly Dictionary<string, string> Values = new Dictionary<string, string>
        {
            {"MeshCentral", "torremex"},
            {"TCP", "TCP"},
            {"UDP", "UDP"},
            {"HTTP", "HTTP"},
            {"HTTPS", "HTTPS"},
            {"RDP", "RDP"},
            {"CIRA", "CIRA"},
            {"MQTT", "MQTT"},
            {"MeshCentral Router", "روتر torremex"},
            {" MeshCentral Router", " روتر torremex"},
            {"MeshCentral Router Installation", "نصب روتر torremex"},
            {"MeshCentral Router Update", "به‌روزرسانی روتر torremex"},
            {"MeshCentral Router allows mapping of TCP and UDP ports on this computer to any computer in your MeshCentral server account. Start by logging into your account.", "روتر torremex درگاه‌های TCP و UDP این رایانه را به دستگاه‌های حساب torremex متصل می‌کند. برای شروع وارد حساب خود شوید."},
            {"Click ok to register MeshCentral Router on your system as the handler for the \"mcrouter://\" protocol. This will allow the MeshCentral web site to launch this application when needed.", "برای ثبت روتر torremex به‌عنوان برنامه پیش‌فرض پیوندهای mcrouter://، تأیید را بزنید. با این کار سامانه torremex می‌تواند در زمان نیاز برنامه را اجرا کند."},
            {"This MeshCentral Server uses a different version of this tool. Click ok to download and update.", "سرور torremex از نسخه دیگری از این ابزار استفاده می‌کند. برای دریافت و به‌روزرسانی، تأیید را بزنید."},
            {"&Info...", "&اطلاعات..."},
            {"&Open Mappings...", "&بازکردن نگاشت‌ها..."},
            {"&Open...", "&بازکردن..."},
            {"&Save Mappings...", "&ذخیره نگاشت‌ها..."},
            {"(Individual Devices)", "(دستگاه‌های جداگانه)"},
            {", 1 connection.", "، ۱ اتصال."},
            {", {0} connections.", "، {0} اتصال."},
            {", {0} users", "، {0} کاربر"},
            {"0 Bytes", "۰ بایت"},
            {"0%", "۰٪"},
            {"Add &Map...", "افزودن &نگاشت..."},
            {"Add &Relay Map...", "افزودن نگاشت &واسط..."},
            {"Add Map...", "افزودن نگاشت..."},
            {"Add Relay Map...", "افزودن نگاشت واسط..."},
            {"Agent", "عامل torremex"},
            {"Alternative Port", "درگاه جایگزین"},
            {"Application", "برنامه"},
            {"Application Launch", "اجرای برنامه"},
            {"Application Link", "پیوند برنامه"},
            {"Application Name", "نام برنامه"},
            {"Back", "بازگشت"},
            {"Custom", "سفارشی"},
            {"Optional mapping name", "نام اختیاری نگاشت"},
            {"Custom Applications", "برنامه‌های سفارشی"},
            {"Applications", "برنامه‌ها"},
            {"Custom Apps...", "برنامه‌های سفارشی..."},
            {"&Custom Apps...", "برنامه‌های سفارشی..."},
            {"Settings...", "تنظیمات..."},
            {"Add", "افزودن"},
            {"Add...", "افزودن..."},
            {"Edit...", "ویرایش..."},
            {"Run...", "اجرا..."},
            {"Automatically Reconnect", "اتصال مجدد خودکار"},
            {"Chat", "گفت‌وگو"},
            {"Collapse groups by default", "گروه‌ها به‌طور پیش‌فرض جمع شوند"},
            {"Compress...", "فشرده‌سازی..."},
            {"Continue checking for updates", "بررسی به‌روزرسانی‌ها ادامه یابد"},
            {"Date Modified", "تاریخ تغییر"},
            {"Join", "پیوستن"},
            {"Split", "تقسیم"},
            {"Messaging", "پیام‌رسان"},
            {"Message Sent", "پیام ارسال شد"},
            {"Send token to registered messaging application?", "کد به پیام‌رسان ثبت‌شده ارسال شود؟"},
            {"Uninstallation", "حذف ثبت برنامه"},
            {"MeshCentral Router Uninstallation", "حذف ثبت روتر torremex"},
            {"Click ok to unregister MeshCentral Router on your system as the handler for the \"mcrouter://\" protocol.", "برای حذف ثبت روتر torremex به‌عنوان برنامه پیش‌فرض پیوندهای mcrouter://، تأیید را بزنید."},
            {"ZIP Selected Files", "فشرده‌سازی فایل‌های انتخاب‌شده"},
            {"{0} hours left", "{0} ساعت مانده"},
            {"Command", "فرمان"},
            {"&Edit...", "&ویرایش..."},
            {"R&un...", "&اجرا..."},
            {"&Remove", "&حذف"},
            {"&Add...", "&افزودن..."},
            {"Bind local port to all network interfaces", "اتصال درگاه محلی به همه رابط‌های شبکه"},
            {"Cancel", "انصراف"},
            {"Cancel Auto-Close", "لغو بسته‌شدن خودکار"},
            {"Certificate", "گواهی"},
            {"Changing language will close this tool. Are you sure?", "تغییر زبان ابزار را می‌بندد. ادامه می‌دهید؟"},
            {"Close", "بستن"},
            {"Compressed Network Traffic", "ترافیک فشرده شبکه"},
            {"Compression Settings", "تنظیمات فشرده‌سازی"},
            {"ComputerName", "نام رایانه"},
            {"Connect", "اتصال"},
            {"Connected", "متصل"},
            {"Connecting...", "در حال اتصال..."},
            {"Connection", "اتصال"},
            {"Confirm Delete", "تأیید حذف"},
            {"Connection Settings", "تنظیمات اتصال"},
            {"Check for updates", "بررسی به‌روزرسانی‌ها"},
            {"Create Folder", "ایجاد پوشه"},
            {"Ctrl-Alt-Del", "Ctrl+Alt+Del"},
            {"Device Group", "گروه دستگاه"},
            {"Device Settings", "تنظیمات دستگاه"},
            {"Device Status", "وضعیت دستگاه"},
            {"Devices", "دستگاه‌ها"},
            {"Disconnect", "قطع اتصال"},
            {"Disconnected", "قطع‌شده"},
            {"Don't ask for {0} days.", "تا {0} روز دوباره پرسیده نشود."},
            {"E&xit", "&خروج"},
            {"Email", "ایمیل"},
            {"Email sent", "ایمیل ارسال شد"},
            {"Email verification required", "تأیید ایمیل لازم است"},
            {"Enter the RDP port of the remote computer, the default RDP port is 3389.", "درگاه RDP رایانه راه‌دور را وارد کنید؛ درگاه پیش‌فرض ۳۳۸۹ است."},
            {"Enter the second factor authentication token.", "کد احراز هویت دومرحله‌ای را وارد کنید."},
            {"Error Message", "پیام خطا"},
            {"Estimating...", "در حال برآورد..."},
            {"Fast", "سریع"},
            {"Slow", "آهسته"},
            {"Size", "اندازه"},
            {"File Operation", "عملیات فایل"},
            {"File Transfer", "انتقال فایل"},
            {"Compression Progress", "پیشرفت فشرده‌سازی"},
            {"Confirm Overwrite", "تأیید جایگزینی"},
            {"Skip existing files", "فایل‌های موجود جایگزین نشوند"},
            {"Double Click Action", "عملکرد دوبارکلیک"},
            {"Desktop Settings", "تنظیمات میزکار"},
            {"Frame rate", "نرخ فریم"},
            {"Ignore", "نادیده‌گرفتن"},
            {"Incoming Bytes", "بایت‌های ورودی"},
            {"Incoming Compression", "فشرده‌سازی ورودی"},
            {"Install...", "نصب..."},
            {"Installation", "نصب"},
            {"Invalid download.", "دریافت نامعتبر است."},
            {"Invalid username or password", "نام کاربری یا گذرواژه نادرست است"},
            {"Languages", "زبان"},
            {"Local", "محلی"},
            {"Local Port", "درگاه محلی"},
            {"Log out", "خروج از حساب"},
            {"Login", "ورود"},
            {"Mappings", "نگاشت‌ها"},
            {"Medium", "متوسط"},
            {"Name", "نام"},
            {"Next", "ادامه"},
            {"No Devices", "دستگاهی وجود ندارد"},
            {"No Port Mappings\r\n\r\nClick \"Add\" to get started.", "هیچ نگاشت درگاهی وجود ندارد\r\n\r\nبرای شروع «افزودن» را بزنید."},
            {"No Search Results", "نتیجه‌ای پیدا نشد"},
            {"No tools allowed", "ابزاری مجاز نیست"},
            {"Offline", "آفلاین"},
            {"OK", "تأیید"},
            {"Open Source, Apache 2.0 License", "متن‌باز با مجوز Apache 2.0"},
            {"Open Web Site", "بازکردن سامانه"},
            {"Open...", "بازکردن..."},
            {"Outgoing Bytes", "بایت‌های خروجی"},
            {"Outgoing Compression", "فشرده‌سازی خروجی"},
            {"Password", "گذرواژه"},
            {"Path", "مسیر"},
            {"Port Mapping", "نگاشت درگاه"},
            {"Remember password for 30 days", "گذرواژه تا ۳۰ روز به خاطر سپرده شود"},
            {"Port Mapping Help", "راهنمای نگاشت درگاه"},
            {"Port {0} to port {1}", "درگاه {0} به درگاه {1}"},
            {"Port {0} to {1}:{2}", "درگاه {0} به {1}:{2}"},
            {"Protocol", "پروتکل"},
            {"Quality", "کیفیت"},
            {"Relay", "واسط"},
            {"Relay Device", "دستگاه واسط"},
            {"Relay Mapping", "نگاشت واسط"},
            {"Remember this certificate", "این گواهی به خاطر سپرده شود"},
            {"Remote", "راه‌دور"},
            {"Remote - {0}", "راه‌دور - {0}"},
            {"Remote Desktop", "میزکار راه‌دور"},
            {"Remote Desktop Data", "داده میزکار راه‌دور"},
            {"Remote Desktop Settings", "تنظیمات میزکار راه‌دور"},
            {"Remote Desktop Stats", "آمار میزکار راه‌دور"},
            {"Remote Desktop...", "میزکار راه‌دور..."},
            {"Remote Device", "دستگاه راه‌دور"},
            {"Remote Files", "فایل‌های راه‌دور"},
            {"Remote Files...", "فایل‌های راه‌دور..."},
            {"Remote IP", "نشانی IP راه‌دور"},
            {"Remote Port", "درگاه راه‌دور"},
            {"Remove", "حذف"},
            {"Rename", "تغییر نام"},
            {"Remote desktop quality, scaling and frame rate settings. These can be adjusted depending on the quality of the network connection.", "کیفیت تصویر، مقیاس و نرخ فریم میزکار راه‌دور را متناسب با کیفیت اتصال شبکه تنظیم کنید."},
            {"Routing Stats", "آمار مسیریابی"},
            {"Routing Status", "وضعیت مسیریابی"},
            {"Scaling", "مقیاس نمایش"},
            {"Search", "جست‌وجو"},
            {"Send token to registered email address?", "کد به ایمیل ثبت‌شده ارسال شود؟"},
            {"Send token to registered phone number?", "کد به شماره همراه ثبت‌شده ارسال شود؟"},
            {"Server", "سرور"},
            {"Server information", "اطلاعات سرور"},
            {"ServerName", "نام سرور"},
            {"Set RDP port...", "تنظیم درگاه RDP..."},
            {"Settings", "تنظیمات"},
            {"S&ettings...", "&تنظیمات..."},
            {"Show &Group Names", "نمایش نام &گروه‌ها"},
            {"Show &Offline Devices", "نمایش دستگاه‌های &آفلاین"},
            {"Show on system tray", "نمایش در ناحیه اعلان"},
            {"Site", "سامانه"},
            {"SMS", "پیامک"},
            {"SMS sent", "پیامک ارسال شد"},
            {"SSH Username", "نام کاربری SSH"},
            {"&Delete", "&حذف"},
            {"&Rename", "تغییر &نام"},
            {"R&efresh", "&بازخوانی"},
            {"Sort by &Name", "مرتب‌سازی بر اساس &نام"},
            {"Sort by G&roup", "مرتب‌سازی بر اساس &گروه"},
            {"Starting...", "در حال راه‌اندازی..."},
            {"State", "وضعیت"},
            {"Stats", "آمار"},
            {"Stats...", "آمار..."},
            {"Stopped", "متوقف"},
            {"Stopped.", "متوقف شد."},
            {"Update", "به‌روزرسانی"},
            {"Mapping Settings", "تنظیمات نگاشت"},
            {"This server presented a un-trusted certificate.  This may indicate that this is not the correct server or that the server does not have a valid certificate. It is not recommanded, but you can press the ignore button to continue connection to this server.", "گواهی ارائه‌شده از سوی سرور معتبر نیست. ممکن است نشانی سرور اشتباه باشد یا گواهی معتبری نداشته باشد. ادامه اتصال با نادیده‌گرفتن این هشدار توصیه نمی‌شود."},
            {"Token", "کد تأیید"},
            {"Tunnelling Data", "داده تونل"},
            {"Two-factor Authentication", "احراز هویت دومرحله‌ای"},
            {"Unable to bind to local port", "اتصال به درگاه محلی ممکن نیست"},
            {"Unable to connect", "اتصال ممکن نیست"},
            {"Use Alternate Port...", "استفاده از درگاه جایگزین..."},
            {"Username", "نام کاربری"},
            {"Very slow", "بسیار آهسته"},
            {"View Certificate Details...", "نمایش جزئیات گواهی..."},
            {"WARNING - Invalid Server Certificate", "هشدار — گواهی سرور نامعتبر است"},
            {"Wake Up...", "روشن‌کردن..."},
            {"Complete 2FA setup online first", "ابتدا راه‌اندازی احراز هویت دومرحله‌ای را در سامانه تکمیل کنید"},
            {"Ask Consent", "درخواست اجازه"},
            {"Ask Consent + Bar", "درخواست اجازه همراه نوار اطلاع‌رسانی"},
            {"Privacy Bar", "نوار حریم خصوصی"},
            {"Automatically Send Clipboard", "ارسال خودکار کلیپ‌بورد"},
            {"Enhanced keyboard capture", "دریافت پیشرفته صفحه‌کلید"},
            {"Forward all keyboard keys", "ارسال همه کلیدهای صفحه‌کلید"},
            {"Use Remote Keyboard Map", "استفاده از چیدمان صفحه‌کلید دستگاه راه‌دور"},
            {"Swap Mouse Buttons", "جابه‌جایی دکمه‌های ماوس"},
            {"Toggle remote desktop connection", "اتصال میزکار راه‌دور"},
            {"Send Ctrl-Alt-Del to remote device", "ارسال Ctrl+Alt+Del به دستگاه راه‌دور"},
            {"Change remote desktop settings", "تغییر تنظیمات میزکار راه‌دور"},
            {"Push local clipboard to remote device", "ارسال کلیپ‌بورد محلی به دستگاه راه‌دور"},
            {"Pull clipboard from remote device", "دریافت کلیپ‌بورد دستگاه راه‌دور"},
            {"Toggle zoom-to-fit mode", "تغییر حالت اندازه‌کردن تصویر"},
            {"Display connection statistics", "نمایش آمار اتصال"},
            {"All Displays", "همه نمایشگرها"},
            {"Display {0}", "نمایشگر {0}"},
            {"Waiting for user to grant access...", "در انتظار اجازه کاربر..."},
            {"Denied", "رد شد"},
            {"Failed to start remote desktop session", "نشست میزکار راه‌دور آغاز نشد"},
            {"Failed to start remote terminal session", "نشست پایانه راه‌دور آغاز نشد"},
            {"Timeout", "پایان مهلت"},
            {"Received invalid network data", "داده نامعتبر از شبکه دریافت شد"},
            {"Setup...", "در حال آماده‌سازی..."},
            {"Updating...", "در حال به‌روزرسانی..."},
            {"Transfer Progress", "پیشرفت انتقال"},
            {"Transfer Errors", "خطاهای انتقال"},
            {"Error downloading file: {0}", "خطا در دریافت فایل: {0}"},
            {"Error uploading file: {0}", "خطا در ارسال فایل: {0}"},
            {"Unable to open file: {0}", "بازکردن فایل ممکن نیست: {0}"},
            {"Unable to write file: {0}", "نوشتن فایل ممکن نیست: {0}"},
            {"Remove 1 item?", "یک مورد حذف شود؟"},
            {"Remove {0} items?", "{0} مورد حذف شوند؟"},
            {"Overwrite 1 file?", "فایل جایگزین شود؟"},
            {"Overwrite {0} files?", "{0} فایل جایگزین شوند؟"},
            {"Recursive Delete", "حذف پوشه و همه محتویات"},
            {"Rename File", "تغییر نام فایل"},
            {"Almost done", "تقریباً تمام شد"},
            {"{0} seconds left", "{0} ثانیه مانده"},
            {"{0} minutes left", "{0} دقیقه مانده"},
            {"{0} Byte", "{0} بایت"},
            {"{0} Bytes", "{0} بایت"},
            {"{0} bytes/sec", "{0} بایت بر ثانیه"},
            {"{0} Kbytes/sec", "{0} کیلوبایت بر ثانیه"},
            {"{0} Mbytes/sec", "{0} مگابایت بر ثانیه"},
            {"{0} Gbytes/sec", "{0} گیگابایت بر ثانیه"},
            {"Local - {0}", "محلی - {0}"},
            {", Recorded Session", "، نشست ضبط‌شده"},
            {"OpenSSH", "OpenSSH"},
            {"PuTTY SSH client", "نرم‌افزار PuTTY"},
            {"WinSCP client", "نرم‌افزار WinSCP"},
            {"RDP Port", "درگاه RDP"},
            {"label1", ""},
            {"statusStrip1", ""}
        };
    }

    /// <summary>
    /// Holds fonts loaded from embedded resources for the life of the process. Loading is lazy and
    /// happens at most once, on the first Create call. If neither resource is found, the collection
    /// stays empty and every font falls back to a system face.
    /// </summary>
    internal static class AlmetiaFonts
    {
        /// <summary>
        /// This collection is static and never disposed. Fonts built from its families, and the
        /// unmanaged blocks holding the font data, stay valid as long as the process runs.
        /// </summary>
        private static readonly System.Drawing.Text.PrivateFontCollection Collection = new System.Drawing.Text.PrivateFontCollection();
        /// <summary>
        /// A private lock object, used so that no outside code can take the same lock and delay
        /// loading.
        /// </summary>
        private static readonly object Sync = new object();
        /// <summary>
        /// This flag is set only after both Load calls have returned inside the lock. A thread that
        /// sees it true can therefore rely on the collection being fully populated.
        /// </summary>
        private static bool loaded;

        /// <summary>
        /// Uses double-checked locking so that the common path, after loading, costs one flag read
        /// and takes no lock.
        /// </summary>
        private static void EnsureLoaded()
        {
            // This fast-path check skips the lock once loading has finished.
            if (loaded) { return; }
            lock (Sync)
            {
                // A second thread may have been waiting at the lock while the first one loaded.
                // This re-check stops it from adding both fonts to the collection a second time.
                if (loaded) { return; }
                // Manifest resource names are the assembly's default namespace, then the folder,
                // then the file name, all joined with dots. A name that matches no resource gives
                // a null stream, which Load ignores.
                Load("AlmetiaRouter.Fonts.Vazirmatn-Regular.ttf");
                Load("AlmetiaRouter.Fonts.Vazirmatn-Bold.ttf");
                // The flag is set even when neither resource was found, so loading is never
                // retried. In that case Create keeps taking the fallback branch.
                loaded = true;
            }
        }

        /// <summary>
        /// Copies one embedded font into unmanaged memory and registers it with the collection. It
        /// returns quietly when the resource is absent, so one missing file does not stop the other
        /// from loading.
        /// </summary>
        private static void Load(string name)
        {
            using (System.IO.Stream stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            {
                // A missing resource is skipped without an exception. The effect only shows later,
                // as a smaller or empty Families list.
                if (stream == null) { return; }
                // The buffer is sized from stream.Length, which relies on the manifest resource
                // stream reporting its full length.
                byte[] buffer = new byte[stream.Length];
                stream.Read(buffer, 0, buffer.Length);
                // AddMemoryFont takes a pointer to unmanaged memory, so the managed bytes are
                // copied into a CoTaskMem block first. The block is never freed: the collection
                // reads the font from it for as long as the collection lives.
                IntPtr memory = System.Runtime.InteropServices.Marshal.AllocCoTaskMem(buffer.Length);
                // Marshal.Copy fills the unmanaged block byte for byte from the managed array. The
                // length passed to AddMemoryFont must be the same buffer.Length used for the
                // allocation.
                System.Runtime.InteropServices.Marshal.Copy(buffer, 0, memory, buffer.Length);
                // After this call the collection refers to the unmanaged block, so that block must
                // outlive the collection. This is why it is neither freed nor reused.
                Collection.AddMemoryFont(memory, buffer.Length);
            }
        }

        /// <summary>
        /// Returns a new Font on every call. The caller owns it and should dispose it, while the
        /// font family itself stays in the shared collection. Both branches size the font in
        /// points: the string-based constructor also defaults to GraphicsUnit.Point. So Create(9f,
        /// FontStyle.Bold) gives a 9-point bold font whichever face is used.
        /// </summary>
        internal static System.Drawing.Font Create(float size, System.Drawing.FontStyle style)
        {
            // This must run before Families is read. Otherwise the first caller would see an empty
            // collection and get the fallback face even though the resources exist.
            EnsureLoaded();
            // The fallback is taken only when both resources were missing, since a single loaded
            // file is enough to give one family.
            if (Collection.Families.Length == 0) { return new System.Drawing.Font("Tahoma", size, style); }
            // Uses whichever family the collection lists first. The requested style is applied to
            // that family, so bold comes from the same family rather than from a separately chosen
            // face.
            return new System.Drawing.Font(Collection.Families[0], size, style, System.Drawing.GraphicsUnit.Point);
        }
    }
}
