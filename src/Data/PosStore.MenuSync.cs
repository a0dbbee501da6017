/*
 * Brings cloud and local data into the store's bound collections and settings: the menu catalog,
 * favourite marks, stock, employees, order history, outlet settings and table icons. Menu sync
 * fetches the catalog only when the local cache is empty, saves it to SqliteStore, then hands it
 * to ApplyMenu on the UI thread. ApplyMenu patches Categories and Menu in place, matching by id,
 * so model objects that already exist keep their identity. Favourite ids live in the
 * "menu_favorite_ids" key-value entry and are re-applied after each menu apply. History merging
 * removes duplicate orders across local and cloud rows by status rank and by three ways of
 * matching an order.
 */
using System.Collections;
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using evvoVik;
using evvoVik.Bridge;
using evvoVik.Data;
using evvoVik.Models;
using ApiC=evvoVik.Bridge.ApiClient;
using Auth=evvoVik.Bridge.AuthBridge;
using MenuB=evvoVik.Bridge.MenuBridge;

namespace evvoVik.Data;
public sealed partial class PosStore
{
    /// <summary>
    /// Runs only when cloud sync is on and a restaurant is claimed. Every exception is swallowed,
    /// so a failed fetch leaves the cached menu and the UI as they were.
    /// </summary>
    public async Task SyncMenuQuietlyAsync(){
        if(!CloudSyncEnabled||!SqliteStore.Current.HasClaimedRestaurant)return;
        // Skips the fetch when the local cache already has items, so this only seeds an empty
        // cache.
        if(SqliteStore.Current.LoadMenu().Items.Count>0)return;
        try{
            // A blank token triggers authentication before the catalog request.
            if(string.IsNullOrWhiteSpace(ApiC.Current.Token))await Auth.EnsureAsync().ConfigureAwait(false);
            var menu=await MenuB.CatalogAsync(true).ConfigureAwait(false);
            // An empty catalog is ignored while the UI still shows items, so an empty reply wipes
            // neither the display nor the saved menu.
            if(menu.Items.Count==0 && Menu.Count>0) return;
            SqliteStore.Current.SaveMenu(menu);
            // ConfigureAwait(false) can resume on a pool thread, so the collection updates are
            // sent to the UI thread.
            OnUi(()=>ApplyMenu(menu));
        }catch{
        }
    }
    /// <summary>
    /// Sets menuPatched only for structural changes or changes visible on cards, and raises
    /// MenuPatched at the end only when it is set.
    /// </summary>
    void ApplyMenu(MenuResponse data){
        var menuPatched=false;
        if(data.Menus!=null){
            // Menus with an Id of zero or less are dropped.
            MenuGroups=data.Menus.Where(m=>m.Id>0).ToList();
        }
        // Index 0 is reserved for the synthetic "all" category, and every later loop starts at
        // index 1 to leave it in place.
        if(Categories.Count==0 || Categories[0].Id!="all") {
            Categories.Insert(0,new MenuCategory{Id="all",Name=Loc.T("all_items"),Icon="\uE8A5"});
            menuPatched=true;
        }
        var incomingCategoryIds=new HashSet<string>(data.Categories.Select(c=>c.Id));
        // Walks backwards so that RemoveAt does not shift indices that have not been visited yet.
        for(var i=Categories.Count-1;i>=1;i--){
            if(incomingCategoryIds.Contains(Categories[i].Id))continue;
            Categories.RemoveAt(i);
            menuPatched=true;
        }
        // Target position in server order, starting after "all". Incoming [A,B] places A at index
        // 1 and B at index 2.
        var catIndex=1;
        foreach(var c in data.Categories){
            var mode=BuildDailyPageLanguage(c);
            var name=Loc.MenuName(c.Name,c.Names,mode);
            var icon=string.IsNullOrWhiteSpace(c.Icon)?"\uE8A5":c.Icon;
            var existing=Categories.FirstOrDefault(x=>x.Id==c.Id);
            // A new category, or one whose icon changed, gets a fresh MenuCategory. A replacement
            // keeps the old one's index, and a new one is inserted at catIndex, clamped to Count.
            if(existing==null || existing.Icon!=icon) {
                var cat=new MenuCategory {Id=c.Id,DbId=c.DbId,MenuId=c.MenuId,MenuName=(c.MenuName??"").Trim(),LangMode=mode,Name=name,Names=c.Names,BaseName=c.Name,Icon=icon,KotPrinterId=c.KotPrinterId};
                if(existing!=null)Categories[Categories.IndexOf(existing)]=cat;
                else Categories.Insert(Math.Min(catIndex,Categories.Count),cat);
                menuPatched=true;
            } else {
                // Among the in-place field updates, only a change of menu id or trimmed menu name
                // counts as a patch.
                if(existing.MenuId!=c.MenuId || !string.Equals(existing.MenuName,(c.MenuName??"").Trim(),StringComparison.Ordinal))
                    menuPatched=true;
                existing.DbId=c.DbId;
                existing.MenuId=c.MenuId;
                existing.MenuName=(c.MenuName??"").Trim();
                existing.LangMode=mode;
                existing.Names=c.Names;
                existing.BaseName=c.Name;
                existing.KotPrinterId=c.KotPrinterId;
                // Refreshes language before the name is compared. The name is assigned only when
                // it differs.
                existing.RefreshLang();
                if(!string.Equals(existing.Name,name,StringComparison.Ordinal))existing.Name=name;
                var at=Categories.IndexOf(existing);
                // The at>0 guard keeps "all" from moving. For example, an entry at 3 with catIndex
                // 1 is removed and reinserted at 1.
                if(at!=catIndex && at>0){
                    Categories.RemoveAt(at);
                    Categories.Insert(Math.Min(catIndex,Categories.Count),existing);
                    menuPatched=true;
                }
            }
            catIndex++;
        }
        // Category dots are painted once the category list has settled.
        PaintCategoryDots();
        // Items that are missing from the incoming data are removed, walking backwards. The loop
        // starts at index 0 because Menu has no synthetic entry.
        var incomingItemIds=new HashSet<int>(data.Items.Select(i=>i.Id));
        for(var i=Menu.Count-1;i>=0;i--){
            if(incomingItemIds.Contains(Menu[i].Id))continue;
            Menu.RemoveAt(i);
            menuPatched=true;
        }
        // Puts Menu into server order. An existing item at 4 while i is 1 is moved with Move(4,1),
        // which keeps the same instance.
        for(var i=0;i<data.Items.Count;i++){
            var src=data.Items[i];
            var item=Menu.FirstOrDefault(m=>m.Id==src.Id);
            var mode=BuildDailyPageLanguage(CategoryFor(data,src));
            if(item==null){
                Menu.Insert(Math.Min(i,Menu.Count),BuildMenuItem(src,data,mode));
                menuPatched=true;
            } else {
                // The return value covers only language and card-visible fields, so a change to
                // price, name or variants alone updates the item without flagging a patch.
                if(UpdateMenuItem(item,src,data,mode))
                    menuPatched=true;
                var at=Menu.IndexOf(item);
                if(at!=i){
                    Menu.Move(at,i);
                    menuPatched=true;
                }
            }
        }
        // Runs after the item list is final. KeepFavoriteMarks must follow the updates, because
        // UpdateMenuItem overwrites IsFavorite with the server flag.
        RecalcCategoryCounts();
        KeepFavoriteMarks();
        LiveItems.Apply(Menu);
        LiveCombos.Apply(Menu);
        if(menuPatched)MenuPatched?.Invoke();
    }
    /// <summary>
    /// On first use, seeds the key-value list from SqliteStore's favourites. After that it only
    /// sets marks to true and never clears them, then calls EnsureFavorite for each stored id.
    /// Errors are swallowed.
    /// </summary>
    void KeepFavoriteMarks(){
        try{
            if(SqliteStore.Current.GetKv("menu_favorite_ids")==null){
                var saved=SqliteStore.Current.FavoriteItemIds();
                SqliteStore.Current.SetKv("menu_favorite_ids",JsonSerializer.Serialize(saved,Json));
            }
            var ids=ReadFavoriteIds();
            if(ids.Count==0)return;
            foreach(var item in Menu)
                if(ids.Contains(item.Id))item.IsFavorite=true;
            foreach(var id in ids)
                SqliteStore.Current.EnsureFavorite(id);
        }catch{
        }
    }
    /// <summary>
    /// Ids of zero or less are ignored. The set is saved sorted, so {7,3} is stored as [3,7].
    /// </summary>
    void RememberFavorite(int itemId,bool fav){
        if(itemId<=0)return;
        var ids=ReadFavoriteIds();
        if(fav)ids.Add(itemId);else ids.Remove(itemId);
        SqliteStore.Current.SetKv("menu_favorite_ids",JsonSerializer.Serialize(ids.OrderBy(id=>id).ToList(),Json));
    }
    /// <summary>
    /// A blank value, JSON null or malformed JSON gives an empty set. Ids of zero or less are
    /// dropped, and duplicates collapse into one.
    /// </summary>
    HashSet<int> ReadFavoriteIds(){
        var ids=new HashSet<int>();
        var raw=SqliteStore.Current.GetKv("menu_favorite_ids");
        if(string.IsNullOrWhiteSpace(raw))return ids;
        try{
            var list=JsonSerializer.Deserialize<List<int>>(raw,Json);
            if(list==null)return ids;
            foreach(var id in list)
                if(id>0)ids.Add(id);
        }catch{
        }
        return ids;
    }
    /// <summary>
    /// Trims and lowercases the mode before looking it up. A null value or one not in Loc.MenuLangs
    /// becomes "auto".
    /// </summary>
    public static string NormalizeLangMode(string? mode){
        var value=(mode??"").Trim().ToLowerInvariant();
        return Loc.MenuLangs.Contains(value)?value:"auto";
    }
    /// <summary>
    /// When no category matches, the category name falls back to the raw src.Cat string.
    /// </summary>
    static MenuItemModel BuildMenuItem(MenuItemDto src,MenuResponse data,string mode="auto"){
        var cat=CategoryFor(data,src);
        return new MenuItemModel {
            Id=src.Id,Code=src.Code,CategoryId=src.Cat,CategoryDbId=src.CategoryId,
            CategoryName=Loc.MenuName(cat?.Name??src.Cat,cat?.Names,mode),Name=Loc.MenuName(src.Name,src.Names,mode),Names=src.Names,BaseName=src.Name,
            Price=src.Price,IsFavorite=src.Fav,IsActive=src.Active,
            LooseOn=src.LooseOn,LooseUnit=src.LooseUnit,LoosePrice=src.LoosePrice,
            Variants=ToVariants(src),
            Combo=CopyCombo(src.Combo),
            LangMode=mode
        };
    }
    /// <summary>
    /// Compares before overwriting, and returns true when the language mode or any field shown on
    /// the card changed.
    /// </summary>
    static bool UpdateMenuItem(MenuItemModel item,MenuItemDto src,MenuResponse data,string mode="auto"){
        var cat=CategoryFor(data,src);
        var langChanged=item.LangMode!=mode;
        item.LangMode=mode;
        var displayName=Loc.MenuName(src.Name,src.Names,mode);
        var categoryName=Loc.MenuName(cat?.Name??src.Cat,cat?.Names,mode);
        var cardVisualChanged=langChanged ||
            item.CategoryId!=src.Cat ||
            item.IsFavorite!=src.Fav ||
            item.IsActive!=src.Active ||
            item.LooseOn!=src.LooseOn ||
            item.LoosePrice!=src.LoosePrice ||
            !string.Equals(item.LooseUnit,src.LooseUnit??"",StringComparison.OrdinalIgnoreCase) ||
            !SameCombo(item.Combo,src.Combo);
        // Every field is overwritten whatever the comparison found. The name is assigned only when
        // the localized text differs.
        item.CategoryId=src.Cat;
        item.CategoryDbId=src.CategoryId;
        item.CategoryName=categoryName;
        item.Names=src.Names;
        item.BaseName=src.Name;
        if(!string.Equals(item.Name,displayName,StringComparison.Ordinal))item.Name=displayName;
        item.Price=src.Price;item.IsFavorite=src.Fav;item.IsActive=src.Active;
        item.LooseOn=src.LooseOn;item.LooseUnit=src.LooseUnit??"";item.LoosePrice=src.LoosePrice;
        item.Combo=CopyCombo(src.Combo);
        // Variants are rebuilt only when they differ. RefreshLang runs after a rebuild, or
        // otherwise only when the language mode changed.
        if(!SameVariants(item.Variants,src)){
            item.Variants=ToVariants(src);
            item.RefreshLang();
            return cardVisualChanged;
        }
        if(langChanged)item.RefreshLang();
        return cardVisualChanged;
    }
    /// <summary>
    /// Matches by string id first, then by database id, and returns null when neither matches.
    /// </summary>
    static MenuCategoryDto? CategoryFor(MenuResponse data,MenuItemDto src)=>
        data.Categories.FirstOrDefault(c=>c.Id==src.Cat)??
        data.Categories.FirstOrDefault(c=>c.DbId==src.CategoryId);
    /// <summary>
    /// A positive numeric id becomes the variant id, otherwise the code is used. Id 12 gives "12",
    /// and Id 0 with code "L" gives "L".
    /// </summary>
    static List<MenuVariant> ToVariants(MenuItemDto src){
        return src.Variants.Select(v=>new MenuVariant {Id=v.Id>0?v.Id.ToString():v.Code,Name=v.Name,Names=v.Names,Price=v.Price}).ToList();
    }
    /// <summary>
    /// Compares normalized copies position by position on Id and Qty, so the same parts in a
    /// different order count as different.
    /// </summary>
    static bool SameCombo(IReadOnlyList<MenuComboPartDto> current,IReadOnlyList<MenuComboPartDto> next){
        var a=CopyCombo(current);
        var b=CopyCombo(next);
        if(a.Count!=b.Count)return false;
        for(var i=0;i<a.Count;i++){
            if(a[i].Id!=b[i].Id || a[i].Qty!=b[i].Qty)return false;
        }
        return true;
    }
    /// <summary>
    /// Order-sensitive, and uses the same id rule as ToVariants so that built variants compare
    /// equal.
    /// </summary>
    static bool SameVariants(List<MenuVariant> current,MenuItemDto src){
        if(current.Count!=src.Variants.Count)return false;
        for(var i=0;i<current.Count;i++){
            var a=current[i];
            var b=src.Variants[i];
            var id=b.Id>0?b.Id.ToString():b.Code;
            if(a.Id!=id || a.Name!=b.Name || a.Price!=b.Price || !SameNames(a.Names,b.Names))return false;
        }
        return true;
    }
    /// <summary>
    /// Compares only the languages in Loc.MenuLangs and ignores extra keys. A missing key, a null
    /// value and an empty string are all read as "", and values are trimmed.
    /// </summary>
    static bool SameNames(Dictionary<string,string>? a,Dictionary<string,string>? b){
        foreach(var lang in Loc.MenuLangs){
            var av=a is not null && a.TryGetValue(lang,out var aa)?aa??"":"";
            var bv=b is not null && b.TryGetValue(lang,out var bb)?bb??"":"";
            if(!string.Equals(av.Trim(),bv.Trim(),StringComparison.Ordinal))return false;
        }
        return true;
    }
    /// <summary>
    /// "all" counts every item. Every other category counts items that match by string id or by a
    /// nonzero database id.
    /// </summary>
    void RecalcCategoryCounts(){
        foreach(var c in Categories)
            c.Count=c.Id=="all"?Menu.Count:Menu.Count(i=>i.CategoryId==c.Id || (c.DbId!=0 && i.CategoryDbId==c.DbId));
    }
    /// <summary>
    /// Reloads stock categories from SqliteStore and rebuilds Stock from scratch.
    /// </summary>
    void ApplyStock(IEnumerable<StockItemDto> items){
        StockCategories = SqliteStore.Current.LoadStockCategories();
        Stock.Clear();
        foreach(var s in items)
            Stock.Add(new StockItemModel {
                Id=s.Id,Name=s.Name,Unit=s.Unit,Qty=s.Qty,MinQty=s.MinQty,
                Category=s.Category,Description=s.Description,CostPrice=s.CostPrice,
                Supplier=s.Supplier,MenuItemId=s.MenuItemId,
                AutoManage=s.AutoManage
            });
    }
    /// <summary>
    /// CreatedAt is cut to its first 10 characters, the length of a yyyy-MM-dd date part. A null or
    /// empty value becomes "".
    /// </summary>
    void ApplyEmployees(IEnumerable<EmployeeDto> rows){
        Employees.Clear();
        foreach(var row in rows)
            Employees.Add(new EmployeeModel {
                Id=row.Id,
                Name=row.Name,
                Role=row.Role,
                Active=row.Active,
                CreatedAt=string.IsNullOrEmpty(row.CreatedAt)?"":row.CreatedAt.Length>=10?row.CreatedAt[..10]:row.CreatedAt,
                Phone=row.Phone,
                Email=row.Email,
                Address=row.Address,
                Note=row.Note,
                JoinedOn=row.JoinedOn,
                CaptainCode=row.CaptainCode
            });
        RaiseChanged();
        PresenceChanged?.Invoke();
    }
    void ApplyHistory(IEnumerable<OrderHistoryDto> rows){
        History.Clear();
        foreach(var row in rows)
            History.Add(ToHistory(row));
    }
    /// <summary>
    /// Status is trimmed and lowercased for rank lookups. Total holds the collected amount, and a
    /// blank StartedBy becomes null.
    /// </summary>
    static OrderHistoryRow ToHistory(OrderHistoryDto row) => new() {
        Id=row.Id,
        OrderNo=row.OrderNo,
        Status=(row.Status??"").Trim().ToLowerInvariant(),
        Type=row.Type,
        Channel=row.Channel,
        Total=Collected(row),
        TableNo=row.TableNo,
        TableId=row.TableId,
        ItemCount=row.ItemCount,
        OpenedAt=row.OpenedAt,
        PaymentMethod=row.PaymentMethod,
        CustomerName=row.CustomerName,
        WaiterName=row.WaiterName,
        CaptainCode=row.CaptainCode,
        StartedByText=string.IsNullOrWhiteSpace(row.StartedBy)?null:row.StartedBy
    };
    /// <summary>
    /// Only a code that is exactly 4 characters after trimming is looked up. Employees with
    /// matching codes but blank names are skipped, and the first one with a name wins.
    /// </summary>
    public static string? CaptainNameForCode(string? code)
    {
        var c=(code??"").Trim();
        if(c.Length!=4)return null;
        foreach(var e in Current.Employees)
            if(string.Equals((e.CaptainCode??"").Trim(),c,StringComparison.Ordinal))
            {
                var name=(e.Name??"").Trim();
                if(name.Length>0)return name;
            }
        return null;
    }
    /// <summary>
    /// Round-off is subtracted only for paid orders where it lies between zero and the total. Total
    /// 100.40 with round-off 0.40 and status "paid" gives 100.00, while an unpaid order stays at
    /// 100.40.
    /// </summary>
    static decimal Collected(OrderHistoryDto row){
        var printed=row.Total;
        var roundOff=row.RoundOff;
        if(roundOff<=0m||roundOff>=printed)return printed;
        if(!string.Equals(row.Status,"paid",StringComparison.OrdinalIgnoreCase))return printed;
        return printed-roundOff;
    }
    /// <summary>
    /// Sorts all rows by status rank from highest, then negative-Id rows ahead of the others, then
    /// newest OpenedAt text. The first row seen for each order is kept, and the result is sorted
    /// newest first by OpenedAt text.
    /// </summary>
    static List<OrderHistoryRow> MergeHistory(List<OrderHistoryRow> local, List<OrderHistoryRow> cloud)
    {
        var combined=new List<OrderHistoryRow>();
        foreach(var row in local)combined.Add(row);
        foreach(var row in cloud)combined.Add(row);
        var best=new List<OrderHistoryRow>();
        foreach(var row in combined
            .OrderByDescending(r=>StatusRank(r.Status))
            .ThenBy(r=>r.Id>=0?1:0)
            .ThenByDescending(r=>r.OpenedAt))
        {
            // FindIndex scans the kept rows for each candidate, so the merge is quadratic in the
            // number of rows.
            var i=best.FindIndex(k=>SameHistoryOrder(k,row));
            if(i<0){best.Add(row);continue;}
            if(StatusRank(row.Status)>StatusRank(best[i].Status))best[i]=row;
        }
        return best.OrderByDescending(r=>r.OpenedAt).ToList();
    }
    /// <summary>
    /// Two rows are the same order when they share a nonzero Id or an order number. They also match
    /// when they have the same positive table, opened within 90 minutes, and either their totals
    /// are within 5 or either Id is negative. For example, table 4 opened 75 minutes apart with
    /// totals 250 and 253 matches.
    /// </summary>
    static bool SameHistoryOrder(OrderHistoryRow a, OrderHistoryRow b)
    {
        if(a.Id!=0&&a.Id==b.Id)return true;
        if(OrderNumbers.Same(a.OrderNo,b.OrderNo))return true;
        if(a.TableNo is >0 and var ta && b.TableNo==ta &&
            SameOpenedWindow(a.OpenedAt,b.OpenedAt,90) &&
            (Math.Abs(a.Total-b.Total)<=5m || a.Id<0 || b.Id<0))return true;
        return false;
    }
    /// <summary>
    /// A blank value never matches. When either value fails to parse, the trimmed texts are
    /// compared without regard to case.
    /// </summary>
    static bool SameOpenedWindow(string left,string right,int minutes)
    {
        if(string.IsNullOrWhiteSpace(left)||string.IsNullOrWhiteSpace(right))return false;
        if(!TryParseOpened(left,out var a)||!TryParseOpened(right,out var b))
            return string.Equals(left.Trim(),right.Trim(),StringComparison.OrdinalIgnoreCase);
        return Math.Abs((a-b).TotalMinutes)<=minutes;
    }
    /// <summary>
    /// Tries invariant culture, assuming local time, then falls back to the current culture.
    /// </summary>
    static bool TryParseOpened(string value,out DateTime at)
    {
        return DateTime.TryParse(value,System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.AssumeLocal,out at)
            ||DateTime.TryParse(value,out at);
    }
    static int StatusRank(string? status)=>SqliteStore.OrderStatusRank(status);
    /// <summary>
    /// urls.json records the last set of URLs, and files are downloaded only when that set changes.
    /// The manifest is written after every download has finished, so a failure leaves the old
    /// manifest in place and the download is tried again next time. Any exception also skips the UI
    /// refresh.
    /// </summary>
    async Task SyncTableIconsAsync(OutletSettingsDto settings)
    {
        var icons=settings.TableIcons;
        if(icons==null)return;
        try{
            var dir=Path.Combine(SqliteStore.Current.DataDirectory,"table-icons");
            Directory.CreateDirectory(dir);
            var urls=new Dictionary<string,string>{
                ["empty"]=icons.Empty??"",
                ["booked"]=icons.Booked??"",
                ["billed"]=icons.Billed??"",
                ["kot"]=icons.Kot??""
            };
            var manifestPath=Path.Combine(dir,"urls.json");
            var next=JsonSerializer.Serialize(urls);
            if(!string.Equals(File.Exists(manifestPath)?File.ReadAllText(manifestPath):"",next,StringComparison.Ordinal)){
                // One client per sync, with a 30-second timeout for each request.
                using var http=new HttpClient{Timeout=TimeSpan.FromSeconds(30)};
                foreach(var pair in urls){
                    if(string.IsNullOrWhiteSpace(pair.Value))continue;
                    var data=await http.GetByteArrayAsync(pair.Value).ConfigureAwait(false);
                    var ext=".png";
                    if(Uri.TryCreate(pair.Value,UriKind.Absolute,out var iconUri))
                    {
                        var fromUrl=Path.GetExtension(iconUri.AbsolutePath);
                        if(fromUrl is ".png" or ".jpg" or ".jpeg" or ".webp")ext=fromUrl;
                    }
                    // Deletes this key's image under any extension, so switching from .jpg to .png
                    // leaves one file. The manifest is kept. A blank URL skips this step and keeps
                    // the old image.
                    foreach(var old in Directory.GetFiles(dir,pair.Key+".*"))
                        if(!old.EndsWith(".json",StringComparison.OrdinalIgnoreCase))File.Delete(old);
                    File.WriteAllBytes(Path.Combine(dir,pair.Key+ext),data);
                }
                File.WriteAllText(manifestPath,next);
            }
            OnUi(()=>{
                AppImages.LoadSaved(dir);
                AppImages.UseBookedTable(SqliteStore.Current.GetKv("cuisine"));
                foreach(var room in Rooms)
                    foreach(var t in room.Tables)t.RefreshIcon();
            });
        }catch{
        }
    }
    /// <summary>
    /// Outlet id and name are taken only when present. Phone is always overwritten, with null
    /// becoming "". Blank print fields fall back to defaults.
    /// </summary>
    void ApplySettings(OutletSettingsDto s){
        if(s.OutletId>0)AppSettings.OutletId=s.OutletId;
        if(!string.IsNullOrWhiteSpace(s.OutletName)){
            AppSettings.OutletName=s.OutletName;
            Print.OutletName=s.OutletName;
        }
        AppSettings.OutletPhone=s.OutletPhone??"";
        Print.OutletPhone=AppSettings.OutletPhone;
        Print.PrintType=string.IsNullOrWhiteSpace(s.PrintType)?"thermal":s.PrintType;
        Print.PageSize=string.IsNullOrWhiteSpace(s.PageSize)?"a4":s.PageSize;
        Print.Orientation=string.IsNullOrWhiteSpace(s.Orientation)?"portrait":s.Orientation;
        Print.ThermalWidth=string.IsNullOrWhiteSpace(s.ThermalWidth)?"80mm":s.ThermalWidth;
        // Must run before the printer assignments below, because it fills blank names on s from
        // the locally saved values.
        RestorePrinterNames(s);
        // A blank server name still clears the local name when that is blank too. Otherwise the
        // local name is kept.
        if(!string.IsNullOrWhiteSpace(s.PrinterName)||string.IsNullOrWhiteSpace(Print.PrinterName))
            Print.PrinterName=s.PrinterName??"";
        if(!string.IsNullOrWhiteSpace(s.KotPrinterName)||string.IsNullOrWhiteSpace(Print.KotPrinterName))
            Print.KotPrinterName=s.KotPrinterName??"";
        ApplyViewMode(s);
        ApplyKotPrinters(s.KotPrinters);
    }
    /// <summary>
    /// True when the outbox holds a PATCH to /settings. A failure to read the outbox gives false.
    /// </summary>
    static bool PendingPrintSettingsPatch()
    {
        try {return SqliteStore.Current.PeekOutbox().Any(row=>
            string.Equals(row.Method,"PATCH",StringComparison.OrdinalIgnoreCase) &&
            string.Equals(row.Path,"/settings",StringComparison.OrdinalIgnoreCase));}
        catch {return false;}
    }
    /// <summary>
    /// Null leaves the printers untouched. An empty list is ignored while printers exist locally,
    /// and any other list replaces them.
    /// </summary>
    static void ApplyKotPrinters(List<KotPrinterDto>? rows){
        if(rows==null)return;
        if(rows.Count==0 && SqliteStore.Current.LoadKotPrinters().Count>0)return;
        SqliteStore.Current.ReplaceKotPrinters(rows);
    }
    /// <summary>
    /// Only "floor" or "direct" are accepted. Nothing happens when the mode is unchanged, and
    /// otherwise it is saved as "1" or "0".
    /// </summary>
    void ApplyViewMode(OutletSettingsDto s){
        var mode=(s.ViewMode??"").Trim().ToLowerInvariant();
        if(mode is not ("floor" or "direct"))return;
        var useDirect=mode=="direct";
        if(DirectOrderView==useDirect)return;
        DirectOrderView=useDirect;
        SqliteStore.Current.SetKv("view_direct",useDirect?"1":"0");
        RaiseChangedSoon();
    }
    /// <summary>
    /// Blank names are ignored, and stored names are trimmed.
    /// </summary>
    static void RememberPrinterNames(string? printer,string? kot){
        if(!string.IsNullOrWhiteSpace(printer))
            SqliteStore.Current.SetKv("printer_name",printer.Trim());
        if(!string.IsNullOrWhiteSpace(kot))
            SqliteStore.Current.SetKv("kot_printer_name",kot.Trim());
    }
    /// <summary>
    /// Mutates s in place and saves settings only when a name was restored.
    /// </summary>
    static void RestorePrinterNames(OutletSettingsDto s){
        var changed=false;
        if(string.IsNullOrWhiteSpace(s.PrinterName)){
            var saved=(SqliteStore.Current.GetKv("printer_name")??"").Trim();
            if(saved.Length>0){s.PrinterName=saved;changed=true;}
        }
        if(string.IsNullOrWhiteSpace(s.KotPrinterName)){
            var saved=(SqliteStore.Current.GetKv("kot_printer_name")??"").Trim();
            if(saved.Length>0){s.KotPrinterName=saved;changed=true;}
        }
        if(changed)SqliteStore.Current.SaveSettings(s);
    }
}
