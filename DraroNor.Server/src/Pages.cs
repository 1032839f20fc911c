/*
 * Builds every HTML page the server returns as a string. The three public pages (share, vote and
 * attendance) share one shell holding the styles, a three-language text table and small helpers.
 * Each page swaps its own script into the shell's `__SCRIPT__` marker, after first swapping its
 * code or id into that script. Each script then fetches JSON from an `/api/...` route and draws
 * the page in the browser. The admin dashboard is instead built on the server from the config and
 * the database, one `StringBuilder` append at a time.
 */
using System.Net;
using System.Text;

namespace DraroNor.Server;

/// <summary>
/// Keeps no state: only constant templates and functions that fill them, so each call builds a
/// fresh page.
/// </summary>
public static class Pages
{
    /// <summary>
    /// The HTML page shared by every public page. The language comes from the stored `sb_lang`
    /// choice, else from the first two letters of the browser language, with `en` used when the
    /// table has no entry; for example `fr-CA` gives `fr` and `de-DE` gives `en`. `t` returns the
    /// key itself when a text is missing. `setLang` also sets right-to-left direction for `ar` and
    /// calls `render` only if the page script defined one. Page scripts must pass server text
    /// through `esc` before inserting it as HTML.
    /// </summary>
    const string Shell = """
<!doctype html><html lang="en"><head><meta charset="utf-8">
<meta name="viewport" content="width=device-width,initial-scale=1,viewport-fit=cover">
<meta name="robots" content="noindex"><title>Digital Panel</title>
<style>
:root{--bg:#f4f6fb;--card:#fff;--ink:#0f172a;--sub:#475569;--acc:#2563eb;--line:#e2e8f0;--ok:#16a34a}
@media (prefers-color-scheme:dark){:root{--bg:#0b1220;--card:#162033;--ink:#f1f5f9;--sub:#94a3b8;--acc:#60a5fa;--line:#26334d}}
*{box-sizing:border-box}body{margin:0;font-family:system-ui,-apple-system,"Segoe UI",Tahoma,Arial,sans-serif;background:var(--bg);color:var(--ink);-webkit-text-size-adjust:100%}
header{display:flex;align-items:center;justify-content:space-between;padding:14px 16px;position:sticky;top:0;background:var(--bg);z-index:2}
header b{font-size:18px}.lang button{border:1px solid var(--line);background:var(--card);color:var(--ink);border-radius:8px;padding:6px 10px;margin:0 2px;font-size:14px}
main{max-width:720px;margin:0 auto;padding:0 16px 40px}.card{background:var(--card);border:1px solid var(--line);border-radius:16px;padding:16px;margin:12px 0}
h1{font-size:22px;margin:8px 0}.sub{color:var(--sub);font-size:14px}
.btn{display:block;width:100%;min-height:56px;border:0;border-radius:14px;background:var(--acc);color:#fff;font-size:18px;font-weight:600;margin:10px 0;text-align:center;text-decoration:none;line-height:56px;cursor:pointer}
.btn.alt{background:var(--card);color:var(--ink);border:1px solid var(--line)}
.pg img{width:100%;border-radius:12px;border:1px solid var(--line);display:block;margin:10px 0}
.opt{display:flex;align-items:center;gap:12px;min-height:60px;padding:12px 14px;border:2px solid var(--line);border-radius:14px;margin:10px 0;font-size:18px;cursor:pointer;background:var(--card)}
.opt input{width:24px;height:24px;accent-color:var(--acc)}.opt.sel{border-color:var(--acc)}
.bar{position:relative;height:44px;border-radius:12px;background:var(--line);overflow:hidden;margin:10px 0}
.bar i{position:absolute;inset:0 auto 0 0;background:var(--acc);opacity:.85;transition:width .4s}[dir=rtl] .bar i{inset:0 0 0 auto}
.bar span{position:relative;z-index:1;display:flex;justify-content:space-between;padding:0 14px;line-height:44px;font-weight:600}
.err{color:#dc2626}.ok{color:var(--ok)}
.nm{display:block;width:100%;min-height:52px;font-size:18px;padding:10px 14px;border:2px solid var(--line);border-radius:14px;background:var(--card);color:var(--ink);margin:6px 0 4px}
</style></head><body>
<header><b>Digital Panel</b><span class="lang"><button onclick="setLang('ar')">ع</button><button onclick="setLang('en')">EN</button><button onclick="setLang('fr')">FR</button></span></header>
<main id="app"></main>
<script>
const L={
en:{dl_pdf:"Download PDF",dl_img:"Download images (ZIP)",expired:"This link has expired or does not exist.",pages:"pages",vote:"Vote",submit:"Submit vote",thanks:"Thank you! Your vote was recorded.",already:"You have already voted on this device.",ended:"Voting has ended.",single:"Choose one option",multi:"Choose one or more options",results:"Live results",votes:"votes",pick:"Please choose an option.",total:"Total",name:"Your name",namehint:"Your teacher sees your name.",needname:"Please write your name.",ipvoted:"A vote was already sent from this connection (this phone, or a private window on it). Your teacher can see it.",attend:"Attendance",code:"Code on the board",checkin:"Check in",checkout:"Check out",isin:"You are checked in",isout:"You checked out",at:"at",thanksin:"Welcome! Scan the QR again when you leave to check out.",badcode:"The code is wrong or old: scan the QR again, or type the code on the board.",ipused:"Another phone already checked in from this connection. Ask your teacher.",wait:"You just checked in. Check out when you leave.",removed:"Your teacher removed this check-in.",closed:"Attendance is closed."},
ar:{dl_pdf:"تنزيل PDF",dl_img:"تنزيل الصور (ZIP)",expired:"انتهت صلاحية هذا الرابط أو أنه غير موجود.",pages:"صفحات",vote:"تصويت",submit:"إرسال التصويت",thanks:"شكراً لك! تم تسجيل صوتك.",already:"لقد صوّتَّ مسبقاً من هذا الجهاز.",ended:"انتهى التصويت.",single:"اختر خياراً واحداً",multi:"اختر خياراً أو أكثر",results:"النتائج المباشرة",votes:"أصوات",pick:"الرجاء اختيار خيار.",total:"المجموع",name:"اسمك",namehint:"المعلم يرى اسمك.",needname:"الرجاء كتابة اسمك.",ipvoted:"تم إرسال تصويت من هذا الاتصال من قبل (هذا الموبايل أو نافذة خاصة عليه). والمعلم يرى ذلك.",attend:"الحضور",code:"الرمز المكتوب على السبورة",checkin:"تسجيل الحضور",checkout:"تسجيل الانصراف",isin:"تم تسجيل حضورك",isout:"تم تسجيل انصرافك",at:"الساعة",thanksin:"أهلاً! امسح الرمز مرة أخرى عند خروجك لتسجيل الانصراف.",badcode:"الرمز خطأ أو قديم: امسح الـ QR مرة أخرى أو اكتب الرمز المكتوب على السبورة.",ipused:"سجّل موبايل آخر حضوره من هذا الاتصال. اسأل المعلم.",wait:"سجّلت حضورك الآن. سجّل الانصراف عند خروجك.",removed:"ألغى المعلم تسجيل الحضور هذا.",closed:"انتهى تسجيل الحضور."},
fr:{dl_pdf:"Télécharger le PDF",dl_img:"Télécharger les images (ZIP)",expired:"Ce lien a expiré ou n'existe pas.",pages:"pages",vote:"Vote",submit:"Envoyer mon vote",thanks:"Merci ! Votre vote est enregistré.",already:"Vous avez déjà voté depuis cet appareil.",ended:"Le vote est terminé.",single:"Choisissez une option",multi:"Choisissez une ou plusieurs options",results:"Résultats en direct",votes:"votes",pick:"Veuillez choisir une option.",total:"Total",name:"Votre nom",namehint:"Votre enseignant voit votre nom.",needname:"Veuillez écrire votre nom.",ipvoted:"Un vote a déjà été envoyé depuis cette connexion (ce téléphone, ou une fenêtre privée). L'enseignant le voit.",attend:"Présence",code:"Code au tableau",checkin:"Je suis là",checkout:"Je pars",isin:"Votre présence est enregistrée",isout:"Votre départ est enregistré",at:"à",thanksin:"Bienvenue ! Scannez à nouveau le QR en partant pour enregistrer votre départ.",badcode:"Le code est faux ou ancien : scannez à nouveau le QR, ou tapez le code du tableau.",ipused:"Un autre téléphone s'est déjà enregistré depuis cette connexion. Demandez à l'enseignant.",wait:"Vous venez d'arriver. Enregistrez votre départ en partant.",removed:"L'enseignant a retiré cet enregistrement.",closed:"La présence est fermée."}};
let lang=localStorage.getItem('sb_lang')||((navigator.language||'en').slice(0,2));if(!L[lang])lang='en';
function t(k){return (L[lang]||L.en)[k]||k}
function setLang(l){lang=l;localStorage.setItem('sb_lang',l);document.documentElement.lang=l;document.documentElement.dir=l=='ar'?'rtl':'ltr';if(window.render)render()}
function esc(s){return String(s).replace(/[&<>"']/g,c=>({'&':'&amp;','<':'&lt;','>':'&gt;','"':'&quot;',"'":'&#39;'}[c]))}
document.documentElement.lang=lang;document.documentElement.dir=lang=='ar'?'rtl':'ltr';
__SCRIPT__
</script></body></html>
""";

    /// <summary>
    /// The share page script; `__CODE__` is replaced with the share code. `render` draws nothing
    /// until `load` has either failed (expired message) or stored the JSON. One lazy-loaded image
    /// is added per page, numbered from 1, so `pages` = 3 requests `1.png`, `2.png` and `3.png`.
    /// </summary>
    const string ShareScript = """
const code='__CODE__';let S=null,bad=false;
async function load(){const r=await fetch('/api/share/'+code);if(!r.ok){bad=true}else S=await r.json();render()}
function render(){const a=document.getElementById('app');
if(bad){a.innerHTML='<div class="card err">'+t('expired')+'</div>';return}
if(!S){return}
let h='<h1>'+esc(S.title||'Digital Panel')+'</h1><div class="sub">'+S.pages+' '+t('pages')+'</div>';
h+='<a class="btn" href="/s/'+code+'/pdf">'+t('dl_pdf')+'</a><a class="btn alt" href="/s/'+code+'/images.zip">'+t('dl_img')+'</a><div class="pg">';
for(let i=1;i<=S.pages;i++)h+='<img loading="lazy" alt="'+i+'" src="/s/'+code+'/p/'+i+'.png">';
a.innerHTML=h+'</div>'}
load();
""";

    /// <summary>
    /// The vote page script; `__ID__` is replaced with the vote id. When the device has already
    /// voted or the vote has ended, results are fetched and a server-sent event stream is opened.
    /// Each event replaces the results and the ended flag. `live` opens at most one stream. A bar's
    /// percent is its count over `max(1, voters)`, not over the sum of counts. For example, 4
    /// voters with counts [3,2] give 75% and 50%, and zero voters give 0% instead of dividing by
    /// zero. In single-choice mode `pick` clears the set first. Submitting needs one choice, plus a
    /// name of at least two trimmed characters when names are on. The name is kept under `sb_name`,
    /// which the attendance script also reads. A 409 marks the vote as cast (reply text `ip` picks
    /// the connection message), and 410 marks it ended. A 400 with text `name` returns to the form.
    /// Every other path then fetches results and starts the stream.
    /// </summary>
    const string VoteScript = """
const id='__ID__';let V=null,R=null,voted=false,msg='',sel=new Set(),es=null,nm='';
try{nm=localStorage.getItem('sb_name')||''}catch(e){}
async function load(){const r=await fetch('/api/vote/'+id);if(!r.ok){V=null;document.getElementById('app').innerHTML='<div class="card err">'+t('expired')+'</div>';return}
V=await r.json();voted=V.voted;if(voted||V.ended){await results();live()}render()}
async function results(){const r=await fetch('/api/vote/'+id+'/result');if(r.ok)R=await r.json()}
function live(){if(es)return;es=new EventSource('/api/vote/'+id+'/events');es.onmessage=e=>{R=JSON.parse(e.data);V.ended=R.ended;render()}}
function render(){if(!V)return;const a=document.getElementById('app');
let h='<h1>'+esc(V.question)+'</h1>';
if(V.boardSaved)h+='<div class="pg"><img alt="" src="/v/'+id+'/board.png"></div>';
if(voted||V.ended){
 h+='<div class="sub">'+(V.ended?t('ended'):'')+(voted&&msg?' <span class="ok">'+msg+'</span>':'')+'</div><div class="card"><b>'+t('results')+'</b>';
 if(R){const tot=Math.max(1,R.voters);R.options.forEach((o,i)=>{const p=Math.round(100*R.counts[i]/tot);h+='<div class="bar"><i style="width:'+p+'%"></i><span><em style="font-style:normal">'+esc(o)+'</em><em style="font-style:normal">'+R.counts[i]+' · '+p+'%</em></span></div>'});h+='<div class="sub">'+t('total')+': '+R.voters+'</div>'}
 h+='</div>'}
else{if(V.names)h+='<div class="card"><b>'+t('name')+'</b><input id="nm" class="nm" maxlength="40" autocomplete="name" value="'+esc(nm)+'" oninput="nm=this.value"><div class="sub">'+t('namehint')+'</div></div>';
 h+='<div class="sub">'+(V.multiple?t('multi'):t('single'))+'</div>';
 V.options.forEach((o,i)=>{h+='<label class="opt'+(sel.has(i)?' sel':'')+'"><input type="'+(V.multiple?'checkbox':'radio')+'" name="o" '+(sel.has(i)?'checked':'')+' onchange="pick('+i+',this.checked)"><span>'+esc(o)+'</span></label>'});
 h+='<div class="err">'+(msg||'')+'</div><button class="btn" onclick="submitVote()">'+t('submit')+'</button>'}
a.innerHTML=h}
function pick(i,on){if(!V.multiple)sel.clear();if(on)sel.add(i);else sel.delete(i);msg='';render()}
async function submitVote(){if(!sel.size){msg=t('pick');render();return}
if(V.names&&nm.trim().length<2){msg=t('needname');render();return}
try{localStorage.setItem('sb_name',nm.trim())}catch(e){}
const r=await fetch('/api/vote/'+id+'/cast',{method:'POST',headers:{'Content-Type':'application/json'},body:JSON.stringify({choices:[...sel],name:nm.trim()})});
if(r.ok){voted=true;msg=t('thanks')}else if(r.status==409){voted=true;msg=(await r.text())=='ip'?t('ipvoted'):t('already')}else if(r.status==410){V.ended=true}else if(r.status==400&&(await r.text())=='name'){msg=t('needname');render();return}else{msg='Error '+r.status}
await results();live();render()}
load();
""";

    /// <summary>
    /// Nests the share script, with its code filled in, inside the shell.
    /// </summary>
    public static string SharePage(string code) => Shell.Replace("__SCRIPT__", ShareScript.Replace("__CODE__", code));

    /// <summary>
    /// Nests the vote script, with its id filled in, inside the shell.
    /// </summary>
    public static string VotePage(string id) => Shell.Replace("__SCRIPT__", VoteScript.Replace("__ID__", id));

    /// <summary>
    /// The attendance page script; `__ID__` is replaced with the session id. `hm` turns Unix
    /// seconds into a local hour:minute and shows nothing for 0 or a missing value. The form
    /// appears only while the state is `none` or `in` and the session is neither removed nor ended.
    /// The name field is offered only before the first check-in, and the code field keeps digits
    /// only, up to eight. `go` needs at least four digits. On success the returned state replaces
    /// `A`, and the welcome text is shown only when the previous state was `none`. An error reply
    /// text is mapped to a message key, and unknown texts show the expired message. For `ended`,
    /// `removed` and `done` the state is reloaded, and that reload draws the page.
    /// </summary>
    const string AttendScript = """
const id='__ID__';let A=null,msg='',err='',nm='',cd='';
try{nm=localStorage.getItem('sb_name')||''}catch(e){}
function hm(s){return s?new Date(s*1000).toLocaleTimeString([],{hour:'2-digit',minute:'2-digit'}):''}
async function load(){const r=await fetch('/api/att/'+id);if(!r.ok){document.getElementById('app').innerHTML='<div class="card err">'+t('expired')+'</div>';return}A=await r.json();render()}
function render(){if(!A)return;const a=document.getElementById('app');
let h='<div class="sub">'+t('attend')+'</div><h1>'+esc(A.title||t('attend'))+'</h1>';
if(A.state=='in'||A.state=='out'){h+='<div class="card"><b class="ok">'+t(A.state=='in'?'isin':'isout')+'</b><div style="font-size:20px;margin-top:6px">'+esc(A.name)+'</div><div class="sub">'+t('checkin')+' '+t('at')+' '+hm(A.in)+(A.out?' · '+t('checkout')+' '+t('at')+' '+hm(A.out):'')+'</div>'+(msg?'<div class="ok" style="margin-top:8px">'+msg+'</div>':'')+'</div>'}
if(A.state=='removed'){h+='<div class="card err">'+t('removed')+'</div>'}
else if(A.ended){h+='<div class="card">'+t('closed')+'</div>'}
else if(A.state!='out'){
 h+='<div class="card">';
 if(A.state=='none')h+='<b>'+t('name')+'</b><input id="nm" class="nm" maxlength="40" autocomplete="name" value="'+esc(nm)+'" oninput="nm=this.value"><div class="sub">'+t('namehint')+'</div><br>';
 h+='<b>'+t('code')+'</b><input class="nm" inputmode="numeric" maxlength="8" value="'+esc(cd)+'" oninput="cd=this.value.replace(/\\D/g,\'\')" style="letter-spacing:6px;font-size:24px;text-align:center">';
 h+='<div class="err">'+err+'</div><button class="btn" onclick="go()">'+t(A.state=='in'?'checkout':'checkin')+'</button></div>'}
a.innerHTML=h}
async function go(){err='';if(A.state=='none'&&nm.trim().length<2){err=t('needname');render();return}
if(cd.length<4){err=t('badcode');render();return}
try{localStorage.setItem('sb_name',nm.trim())}catch(e){}
const was=A.state;const r=await fetch('/api/att/'+id+'/check',{method:'POST',headers:{'Content-Type':'application/json'},body:JSON.stringify({name:nm.trim(),code:cd})});
if(r.ok){A=await r.json();msg=was=='none'?t('thanksin'):''}else{const x=await r.text();err=t({code:'badcode',name:'needname',ip:'ipused',wait:'wait',removed:'removed',ended:'closed',done:'isout'}[x]||'expired');if(x=='ended'||x=='removed'||x=='done'){await load();return}}
render()}
load();
""";

    /// <summary>
    /// Nests the attendance script, with its id filled in, inside the shell.
    /// </summary>
    public static string AttendPage(string id) => Shell.Replace("__SCRIPT__", AttendScript.Replace("__ID__", id));

    /// <summary>Admin dashboard: address, public URL, storage, shares, votes and attendance.</summary>
    public static string Admin(ServerConfig cfg, Db db, string csrf, string baseUrl)
    {
        // HTML-encodes config and database text before it goes into the page.
        string E(string s) => WebUtility.HtmlEncode(s);
        // Formats Unix seconds as local `yyyy-MM-dd HH:mm`; 0 or below shows `-`, for example a
        // share with no expiry time.
        string D(long unix) => unix > 0 ? DateTimeOffset.FromUnixTimeSeconds(unix).LocalDateTime.ToString("yyyy-MM-dd HH:mm") : "-";
        var sb = new StringBuilder();
        // Static head, styles and title; the subtitle is left open so the next append can finish
        // it with the data folder.
        sb.Append("""
<!doctype html><html><head><meta charset="utf-8"><meta name="viewport" content="width=device-width,initial-scale=1"><title>Digital Panel Server</title>
<style>body{font-family:Segoe UI,system-ui,sans-serif;margin:0;background:#f4f6fb;color:#0f172a}main{max-width:1000px;margin:0 auto;padding:20px}
h1{margin:0 0 4px}table{border-collapse:collapse;width:100%;background:#fff;border-radius:10px;overflow:hidden}th,td{padding:10px 12px;border-bottom:1px solid #e2e8f0;text-align:left;font-size:14px}
th{background:#eef2f9}.card{background:#fff;border-radius:12px;padding:16px;margin:16px 0;border:1px solid #e2e8f0}button,.b{background:#2563eb;color:#fff;border:0;border-radius:8px;padding:8px 14px;cursor:pointer;font-size:14px;text-decoration:none}
.d{background:#dc2626}input[type=text]{padding:8px;border:1px solid #cbd5e1;border-radius:8px;width:320px}code{background:#eef2f9;padding:2px 6px;border-radius:6px}.sub{color:#475569}</style></head><body><main>
<h1>Digital Panel Server</h1><div class="sub">Digital Panel Server &middot; data folder:
""");
        // Ends the subtitle opened in the head block.
        sb.Append(E(ServerConfig.DataDir)).Append("</div>");
        // The address card starts with the LAN URL phones on the same network use.
        sb.Append($"<div class='card'><b>Address</b><br>Phones on the same Wi-Fi use: <code>{E(cfg.LanBaseUrl())}</code>");
        // A null value here means no usable public URL. Mode below shows Online only when this is
        // not null.
        string? upub = cfg.UsablePublicUrl();
        sb.Append(upub != null ? $"<br>Public address (online): <code>{E(upub)}</code>" : "");
        // Warns only when a public URL is saved but `UsablePublicUrl` rejects it, so a blank
        // setting shows nothing.
        sb.Append(!string.IsNullOrWhiteSpace(cfg.PublicUrl) && cfg.UsablePublicUrl() == null
            ? $"<br><b style='color:#b91c1c'>The saved public address ({E(cfg.PublicUrl)}) is localhost, so it is ignored: clear it below.</b>" : "");
        // The firewall hint names the HTTPS port only when `Tls` is not `off`. Storage is bytes
        // divided by 1024 twice, to one decimal; 5,347,737 bytes shows 5.1 MB.
        sb.Append($" &nbsp; Port <code>{cfg.Port}</code><br><span class='sub'>Phones can't open the links? Windows Firewall may be blocking port {cfg.Port}{(cfg.Tls != "off" ? " and " + cfg.HttpsPort : "")}: right-click the Digital Panel Server icon beside the clock and choose <i>Allow phones through Windows Firewall</i>.</span><br>Mode: <b>{(cfg.UsablePublicUrl() == null ? "Wi-Fi (LAN)" : "Online")}</b> &nbsp; Storage used: <b>{db.StorageBytes() / 1024.0 / 1024.0:0.0} MB</b></div>");
        // The HTTPS card and its certificate steps appear only when TLS is on.
        if (cfg.Tls != "off")
        {
            sb.Append($"<div class='card'><b>HTTPS</b> &middot; mode <code>{E(cfg.Tls)}</code> &middot; port <code>{cfg.HttpsPort}</code>"
                + "<p class='sub'>Links and QR codes use https. With the built-in <b>Local CA</b>, a phone shows a security warning until you install the DraroNor CA <b>once</b>: <a class='b' href='/ca.crt'>Download CA certificate</a></p>"
                + "<ul class='sub'><li><b>Android:</b> open the file, or Settings &rarr; Security &rarr; Encryption &amp; credentials &rarr; Install a certificate &rarr; <i>CA certificate</i>.</li>"
                + "<li><b>iPhone/iPad:</b> open the link in Safari, allow the profile, install it in Settings, then Settings &rarr; General &rarr; About &rarr; Certificate Trust Settings &rarr; enable DraroNor Local CA.</li>"
                + "<li><b>Huawei HarmonyOS:</b> Settings &rarr; Security &rarr; More security settings &rarr; Encryption &amp; credentials &rarr; Install from device storage &rarr; <i>CA certificate</i>.</li>"
                + "<li><b>Windows:</b> double-click the file &rarr; Install Certificate &rarr; Local Machine &rarr; Trusted Root Certification Authorities.</li>"
                + "<li>Have a school/domain certificate? Set <code>Tls</code>=<code>pfx</code>, <code>PfxPath</code> and <code>PfxPassword</code> in config.json and restart.</li></ul></div>");
        }
        // The doubled braces in this interpolated string print literal `{` and `}` for the Caddy
        // example.
        sb.Append($"<div class='card'><b>Go Online (step by step)</b><ol class='sub'><li>Give this PC a fixed LAN address and forward TCP {cfg.Port} on your router (or use a reverse proxy).</li><li>Point a domain at your public IP (A record).</li><li>Recommended: run a reverse proxy that handles HTTPS automatically (Caddy: <code>board.example.com {{ reverse_proxy localhost:{cfg.Port} }}</code>, or nginx + certbot / Let's Encrypt).</li><li>Enter the public URL below, press Save, then Test. The QR codes in Digital Panel will then use it.</li></ol>");
        // Every admin form posts the `csrf` value in a hidden field. Test is a plain link, so it
        // sends no token.
        sb.Append($"<form method='post' action='/admin/public-url'><input type='hidden' name='csrf' value='{csrf}'><input type='text' name='url' placeholder='https://board.example.com' value='{E(cfg.PublicUrl)}'> <button>Save</button> <a class='b' href='/admin/test-online'>Test connection</a></form></div>");
        // The cleanup button sits in the Shares card header and removes expired shares on request.
        sb.Append($"<div class='card'><b>Shares</b> <form style='display:inline' method='post' action='/admin/cleanup'><input type='hidden' name='csrf' value='{csrf}'><button class='d'>Delete expired now</button></form><table><tr><th>Code</th><th>Title</th><th>Pages</th><th>Created</th><th>Expires</th><th>Size</th><th></th></tr>");
        // One table row per share returned by the database.
        foreach (var s in db.Shares())
        {
            // Size uses integer division, so a share under 1024 bytes shows 0 KB. The delete form
            // sends the share code as `id`.
            sb.Append($"<tr><td><a href='/s/{s.Code}'>{s.Code}</a></td><td>{E(s.Title)}</td><td>{s.Pages}</td><td>{D(s.Created)}</td><td>{D(s.Expires)}</td><td>{s.Bytes / 1024} KB</td><td><form method='post' action='/admin/delete-share'><input type='hidden' name='csrf' value='{csrf}'><input type='hidden' name='id' value='{s.Code}'><button class='d'>Delete</button></form></td></tr>");
        }
        // Closes the shares table and opens the votes table.
        sb.Append("</table></div><div class='card'><b>Votes</b><table><tr><th>Id</th><th>Question</th><th>Voters</th><th>State</th><th>Created</th><th>Reports</th><th></th></tr>");
        foreach (var v in db.Votes())
        {
            // The voter count is queried separately for each vote. The Board link appears only
            // when a board image is stored for that vote.
            sb.Append($"<tr><td><a href='/v/{v.Id}'>{v.Id}</a></td><td>{E(v.Question)}</td><td>{db.Voters(v.Id)}</td><td>{(v.Ended ? "ended" : "open")}</td><td>{D(v.Created)}</td><td><a href='/api/vote/{v.Id}/report.pdf'>PDF</a> &middot; <a href='/api/vote/{v.Id}/report.xlsx'>Excel</a>{(db.BoardImage(v.Id) != null ? $" &middot; <a href='/api/vote/{v.Id}/board.png'>Board</a>" : "")}</td><td><form method='post' action='/admin/delete-vote'><input type='hidden' name='csrf' value='{csrf}'><input type='hidden' name='id' value='{v.Id}'><button class='d'>Delete</button></form></td></tr>");
        }
        // Closes the votes table and opens the attendance table.
        sb.Append("</table></div><div class='card'><b>Attendance</b><table><tr><th>Id</th><th>Title</th><th>In</th><th>State</th><th>Created</th><th>Reports</th><th></th></tr>");
        foreach (var a in db.Attendances())
        {
            // The In column is the number of check records returned for the session.
            sb.Append($"<tr><td><a href='/a/{a.Id}'>{a.Id}</a></td><td>{E(a.Title)}</td><td>{db.Checks(a.Id).Count}</td><td>{(a.Ended ? "ended" : "open")}</td><td>{D(a.Created)}</td><td><a href='/api/att/{a.Id}/report.pdf'>PDF</a> &middot; <a href='/api/att/{a.Id}/report.xlsx'>Excel</a></td><td><form method='post' action='/admin/delete-att'><input type='hidden' name='csrf' value='{csrf}'><input type='hidden' name='id' value='{a.Id}'><button class='d'>Delete</button></form></td></tr>");
        }
        // Closes the last table and the page.
        sb.Append("</table></div></main></body></html>");
        return sb.ToString();
    }
}
