/*
 * Builds the whole price-checker web page as one HTML string: a fixed stylesheet, fixed body
 * markup and a fixed script, with two JSON objects placed just before the script. S holds each
 * label in Keys as a pair of primary and second-language texts, and C holds the idle seconds, the
 * request timeout, the second language's code and direction, and the shop name. SecondLocale picks
 * the second locale a caller can pass to Html. In the browser the script keeps its token in
 * localStorage and sends it in an X-Checker-Token header to the /api/checker endpoints. It moves
 * between idle, busy, result, message, keypad and menu views, and a 401 from lookup or hello drops
 * the token and returns to pairing.
 */
using System;
using System.Collections.Generic;
using System.Text;
namespace ZalteRio
{
    // The page a scanner opens on a phone or tablet to read a price. The till serves all of it from memory in one load. Every string on it is
    // JSON-encoded and placed into the page with < turned into \u003c and > into \u003e, so no string can close the script element.
    // The pairing code rides in the page address as a #fragment and is taken out of the address at once so no history keeps it.
    public static class CheckerPage
    {
        /// <summary>
        /// Label keys placed into S, in this order; the script looks every text up by these names.
        /// A key not listed here never reaches the page, and the script's fmt then shows the bare
        /// key name. A label the script uses therefore needs an entry here as well as its texts.
        /// </summary>
        public static readonly string[] Keys = new string[] {
            "chk_scan_here", "chk_scan_sub", "chk_checking", "chk_not_found", "chk_ask_cashier", "chk_malformed", "chk_scan_again",
            "chk_unavailable", "chk_not_weighed", "chk_bad_label", "chk_unpaired", "chk_unpaired_sub", "chk_pair_title", "chk_pair_help",
            "chk_pair_bad", "chk_pair_btn", "chk_status_ok", "chk_status_down", "chk_status_offline", "chk_status_wait", "chk_type_code",
            "chk_ok", "chk_cancel", "chk_clear", "chk_per_piece", "chk_per_unit", "chk_weight", "chk_pack", "chk_was", "chk_offer",
            "chk_offer_hint", "chk_vat", "chk_service", "chk_options", "chk_variants", "chk_variants_sub", "chk_slow",
            "chk_menu_title", "chk_menu_pin", "chk_menu_bad_pin", "chk_menu_no_pin", "chk_menu_unpair", "chk_menu_fullscreen", "chk_menu_close"
        };

        /// <summary>
        /// Milliseconds the script waits for any request before aborting it; the page receives it
        /// as C.timeout. A lookup answer that arrives later than this, counted from the send, is
        /// shown as unavailable even if it carried a price.
        /// </summary>
        public const int TimeoutMs = 4000;

        /// <summary>
        /// HTML-escapes text for element content or a double-quoted attribute, and null becomes
        /// empty. &amp; is replaced first so the ampersands added by the later replacements are not
        /// escaped twice. In this class it is used only for the page title.
        /// </summary>
        static string Esc(string s) { return (s ?? "").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;"); }
        static string Safe(string json) { return json.Replace("<", "\\u003c").Replace(">", "\\u003e").Replace("\u2028", "\\u2028").Replace("\u2029", "\\u2029"); }

        // The second language of a shop's setting: "none" asks for one language only, a locale name is used, and the empty string means the primary's own second.
        public static string SecondLocale(string primary, string setting)
        {
            // Null and surrounding blanks count as an empty setting, so " none " also turns the
            // second language off.
            string sp = (setting ?? "").Trim();
            if (sp == "none") return "";
            // A named locale goes through L.Resolve; if the result equals the primary, one
            // language is used so the page never shows the same language twice.
            if (sp.Length > 0) { string b = L.Resolve(sp); return b == primary ? "" : b; }
            // With no setting, Arabic is paired with English: an Arabic primary looks for the
            // first English language in BrandPack.Languages, and any other primary looks for the
            // first Arabic one.
            bool arabic_first = L.LanguageOf(primary) == "ar";
            // List order decides the match, and the first qualifying entry wins; with two English
            // locales listed, the earlier one is taken.
            foreach (string x in BrandPack.Languages)
            {
                // The primary itself is skipped, so a list holding only the primary yields no
                // second language.
                if (x == primary) continue;
                if (arabic_first && L.LanguageOf(x) == "en") return x;
                if (!arabic_first && L.LanguageOf(x) == "ar") return x;
            }
            // No matching language in the list gives one language only, the same result as "none".
            return "";
        }

        /// <summary>
        /// Returns the whole page for one shop. second must not be null because its Length is read
        /// directly; pass "" for one language, as SecondLocale returns. idleSeconds becomes C.idle,
        /// how long a result or message stays before the screen goes back to idle, and a later
        /// hello or pairing answer can replace it in the browser. A null shop becomes empty.
        /// </summary>
        public static string Html(string shop, string primary, string second, int idleSeconds)
        {
            // every label the page can show, each as a pair of texts, so the script never holds a word of its own
            JsonObj labels = JsonText.Obj();
            // Every key gets an entry, even with no text, so S always holds the full set the
            // script may ask for.
            foreach (string k in Keys)
            {
                // The primary text falls back to the key itself when L.GetIn gives null, so a
                // missing translation shows its key rather than a blank.
                string p = L.GetIn(k, primary) ?? k;
                // The second text is empty when there is no second language or no text in it.
                string t = second.Length > 0 ? (L.GetIn(k, second) ?? "") : "";
                // Each label becomes a two-element array [primary, second]. A second text equal to
                // the primary is blanked, and the script's two() draws the smaller second line
                // only when that slot is non-empty, so the same words never appear twice.
                labels.Set(k, new List<object> { p, (t == p ? "" : t) });
            }
            // The document's lang and dir follow the primary. Second-language lines get their own
            // lang and dir from C.lang2 and C.rtl2, so right-to-left and left-to-right lines each
            // keep their own direction.
            bool rtl = L.IsRtlLocale(primary);
            string lang = L.LanguageOf(primary);
            // These key names are the ones the script reads as C.idle, C.timeout, C.rtl2, C.lang2
            // and C.shop. Renaming one on only one side leaves the script reading undefined.
            JsonObj cfg = JsonText.Obj().Set("idle", idleSeconds).Set("timeout", TimeoutMs)
                .Set("rtl2", second.Length > 0 && L.IsRtlLocale(second)).Set("lang2", second.Length > 0 ? L.LanguageOf(second) : "").Set("shop", shop ?? "");
            // This is only a starting capacity so the builder grows less often for a page of this
            // size; it does not cap the length.
            StringBuilder h = new StringBuilder(24000);
            // The page direction follows the primary locale. The stylesheet forces ltr on #price
            // so digits and the currency keep their order either way.
            h.Append("<!doctype html><html lang=\"").Append(lang).Append("\" dir=\"").Append(rtl ? "rtl" : "ltr").Append("\"><head><meta charset=\"utf-8\">");
            // A fixed scale with zoom off, and viewport-fit=cover so the page fills the whole
            // screen of a kiosk device.
            h.Append("<meta name=\"viewport\" content=\"width=device-width,initial-scale=1,maximum-scale=1,user-scalable=no,viewport-fit=cover\">");
            // Asks search engines not to index the page and the browser to send no Referer header
            // with the page's own requests.
            h.Append("<meta name=\"robots\" content=\"noindex\"><meta name=\"referrer\" content=\"no-referrer\"><meta name=\"theme-color\" content=\"#12343b\">");
            // The body starts with class boot, which hides the card until the script has filled in
            // the texts and removes the class.
            h.Append("<title>").Append(Esc(L.GetIn("chk_scan_here", primary) ?? "")).Append("</title><style>").Append(Css).Append("</style></head><body class=\"boot\">");
            // The markup comes before the script so that the script's $() lookups find every
            // element when it runs at once.
            h.Append(Body);
            // S and C are defined as globals before the script body, which reads them as it
            // starts. Both pass through Safe because label texts and the shop name can hold any
            // characters.
            h.Append("<script>var S=").Append(Safe(labels.ToString())).Append(";var C=").Append(Safe(cfg.ToString())).Append(";").Append(Js).Append("</script></body></html>");
            return h.ToString();
        }

        /// <summary>
        /// Sizes scale with clamp() and vw so one page fits both phones and large tablets. The
        /// #scan input stays 2px and nearly transparent rather than display:none, so it can still
        /// hold focus and take keys from a scanner acting as a keyboard. The data-view attribute
        /// set by the script moves the keypad and menu views to the top.
        /// </summary>
        const string Css = ":root{--bg:#f3f6f7;--card:#fff;--ink:#14232a;--muted:#5b6b72;--accent:#0f7a52;--warn:#b4361f;--bar:#12343b;--line:#d8e1e4}*{box-sizing:border-box}html,body{margin:0;height:100%;background:var(--bg);color:var(--ink);font-family:Tahoma,'Segoe UI',Roboto,'Noto Sans Arabic','Noto Naskh Arabic',Arial,sans-serif;-webkit-user-select:none;user-select:none;touch-action:manipulation;overflow:hidden}body{display:flex;flex-direction:column}#scan{position:fixed;top:0;left:0;width:2px;height:2px;opacity:.01;border:0;padding:0;font-size:16px;background:transparent;color:transparent;caret-color:transparent}header{display:flex;align-items:center;justify-content:space-between;gap:12px;background:var(--bar);color:#fff;padding:10px clamp(12px,3vw,28px);min-height:56px}#shop{font-weight:700;font-size:clamp(16px,2.6vw,26px);white-space:nowrap;overflow:hidden;text-overflow:ellipsis;max-width:60vw;padding:6px 0}#pill{display:flex;align-items:center;gap:8px;font-size:clamp(13px,1.8vw,18px);background:rgba(255,255,255,.12);border-radius:999px;padding:6px 14px;white-space:nowrap}#pill i{width:12px;height:12px;border-radius:50%;background:#f0b429;display:inline-block}#pill.ok i{background:#3ddc84}#pill.down i,#pill.off i{background:#ff6b5a}main{flex:1;display:flex;align-items:center;justify-content:center;padding:clamp(10px,3vw,32px)}.card{width:min(1100px,100%);background:var(--card);border-radius:24px;box-shadow:0 6px 30px rgba(18,52,59,.12);padding:clamp(18px,4vw,48px);text-align:center;position:relative;overflow:hidden}.p{font-size:clamp(26px,5.2vw,58px);font-weight:700;line-height:1.25}.s{font-size:clamp(17px,2.8vw,30px);color:var(--muted);margin-top:8px;line-height:1.3}.ico{width:clamp(80px,14vw,170px);height:auto;margin:0 auto 14px;display:block;color:var(--bar)}#name{font-size:clamp(24px,4.6vw,52px);font-weight:700;line-height:1.25;word-break:break-word}#alt{font-size:clamp(18px,3vw,32px);color:var(--muted);margin-top:6px;word-break:break-word}#price{font-size:clamp(56px,13vw,150px);font-weight:800;color:var(--accent);line-height:1.05;margin:14px 0 4px;direction:ltr;unicode-bidi:isolate;white-space:nowrap}#price small{font-size:.38em;font-weight:700;margin-inline-start:.25em}#unit{font-size:clamp(20px,3.4vw,36px);font-weight:700}.notes{margin-top:12px;display:flex;flex-wrap:wrap;gap:8px 18px;justify-content:center;font-size:clamp(16px,2.4vw,26px);color:var(--muted)}.notes .was{text-decoration:line-through}.notes .offer{color:var(--accent);font-weight:700}.err .p{color:var(--warn)}#bar{position:absolute;left:0;bottom:0;height:6px;background:var(--accent);width:0}footer{display:flex;justify-content:center;gap:12px;padding:0 12px clamp(12px,2.5vw,24px)}button{font:inherit;border:0;border-radius:16px;cursor:pointer}#typebtn{background:#e3eaec;color:var(--ink);font-size:clamp(17px,2.4vw,24px);padding:14px 26px;font-weight:700}.pad{display:grid;grid-template-columns:repeat(3,1fr);gap:10px;max-width:420px;margin:16px auto 0;direction:ltr}.pad button{background:#e9eff1;font-size:clamp(24px,4vw,36px);font-weight:700;padding:14px 0;color:var(--ink)}.pad button.go{background:var(--accent);color:#fff}.pad button.cl{background:#f3dedb;color:var(--warn)}#entry{font-size:clamp(28px,5vw,48px);font-weight:700;letter-spacing:.08em;direction:ltr;min-height:1.3em;border-bottom:3px solid var(--line);max-width:620px;margin:12px auto 0;word-break:break-all}.row{display:flex;gap:10px;justify-content:center;flex-wrap:wrap;margin-top:16px}.row button{background:#e3eaec;font-size:clamp(18px,2.6vw,26px);padding:14px 22px;font-weight:700;color:var(--ink)}.row button.danger{background:var(--warn);color:#fff}.hide{display:none!important}body.boot .card{visibility:hidden}main{min-height:0;overflow-y:auto}body[data-view=v-key] main,body[data-view=v-menu] main{align-items:flex-start}#v-key .p{font-size:clamp(19px,3.6vw,32px)}#v-key .s{font-size:clamp(14px,2.2vw,21px);margin-top:4px}#v-key .p+.s{margin-bottom:6px}@media (max-width:480px){.pad{gap:8px;margin-top:10px}.pad button{padding:10px 0;font-size:26px}#entry{margin-top:6px}}@media (max-height:520px){header{min-height:44px;padding-top:6px;padding-bottom:6px}#price{margin:6px 0 0}.ico{width:70px;margin-bottom:6px}}";

        /// <summary>
        /// Markup only, with no words: the script fills in every visible text from S. Each card
        /// child with a v- id is one view, and show() unhides exactly one of the six in its views
        /// list. #bar is the shrinking idle countdown along the card's bottom.
        /// </summary>
        const string Body =
@"<input id=""scan"" type=""text"" inputmode=""none"" autocomplete=""off"" autocorrect=""off"" autocapitalize=""off"" spellcheck=""false"" aria-hidden=""true"" tabindex=""-1""><header><div id=""shop""></div><div id=""pill"" class=""wait""><i></i><span id=""pilltxt""></span></div></header><main><div class=""card"" id=""card""><div id=""v-idle""><svg class=""ico"" viewBox=""0 0 120 80"" aria-hidden=""true""><rect x=""4"" y=""6"" width=""112"" height=""68"" rx=""8"" fill=""none"" stroke=""currentColor"" stroke-width=""4""/><g fill=""currentColor""><rect x=""18"" y=""18"" width=""4"" height=""44""/><rect x=""26"" y=""18"" width=""2"" height=""44""/><rect x=""32"" y=""18"" width=""6"" height=""44""/><rect x=""42"" y=""18"" width=""2"" height=""44""/><rect x=""48"" y=""18"" width=""4"" height=""44""/><rect x=""56"" y=""18"" width=""2"" height=""44""/><rect x=""62"" y=""18"" width=""6"" height=""44""/><rect x=""72"" y=""18"" width=""2"" height=""44""/><rect x=""78"" y=""18"" width=""4"" height=""44""/><rect x=""86"" y=""18"" width=""6"" height=""44""/><rect x=""96"" y=""18"" width=""2"" height=""44""/><rect x=""100"" y=""18"" width=""2"" height=""44""/></g><rect x=""8"" y=""38"" width=""104"" height=""3"" fill=""#e5484d""/></svg><div id=""m-idle""></div></div><div id=""v-busy"" class=""hide""><div id=""m-busy""></div></div><div id=""v-item"" class=""hide""><div id=""name""></div><div id=""alt""></div><div id=""price""></div><div id=""unit""></div><div class=""notes"" id=""notes""></div></div><div id=""v-msg"" class=""hide err""><div id=""m-msg""></div></div><div id=""v-key"" class=""hide""><div id=""m-key""></div><div id=""entry""></div><div class=""pad"" id=""pad""></div><div id=""m-keyerr"" class=""s""></div></div><div id=""v-menu"" class=""hide""><div id=""m-menu""></div><div class=""row""><button id=""b-full"" type=""button""></button><button id=""b-unpair"" type=""button"" class=""danger""></button><button id=""b-close"" type=""button""></button></div></div><div id=""bar""></div></div></main><footer><button id=""typebtn"" type=""button""></button></footer>";

        /// <summary>
        /// Each lookup takes a new seq number, and an answer whose number is no longer current is
        /// dropped, so a late reply never replaces a newer scan. clean maps Arabic-Indic and
        /// extended Arabic-Indic digits to ASCII (U+0663 minus 0x630 is 0x33, '3'), trims, and
        /// rejects codes over 64 characters or outside printable ASCII. Without an Enter or Tab
        /// suffix, input is sent 180 ms after the last change only if it has at least 8 characters
        /// and 6 key gaps averaging at most 35 ms. hello repeats every 10 s after success and every
        /// 3 s after failure.
        /// </summary>
        const string Js = @"
(function(){
var TOKEN_KEY='pm_checker_token';
var $=function(id){return document.getElementById(id);};
var inp=$('scan'),mode='idle',token=null,seq=0,idleT=null,barT=null,helloT=null,lastKey=0,gaps=[],autoT=null,keyKind='',menuPin='',menuT=null,pressT=null;
function esc(t){return String(t==null?'':t).replace(/&/g,'&amp;').replace(/</g,'&lt;').replace(/>/g,'&gt;').replace(/""/g,'&quot;');}
function fmt(k,a){var s=S[k]||[k,''];function f(t){return t.replace(/\{(\d)\}/g,function(m,i){return a&&a[i]!=null?a[i]:'';});}return [f(s[0]),s[1]?f(s[1]):''];}
function two(k,a){var t=fmt(k,a);return '<div class=""p"">'+esc(t[0])+'</div>'+(t[1]?'<div class=""s"" lang=""'+C.lang2+'"" dir=""'+(C.rtl2?'rtl':'ltr')+'"">'+esc(t[1])+'</div>':'');}
function one(k,a){return fmt(k,a)[0];}
function load(){try{return window.localStorage.getItem(TOKEN_KEY);}catch(e){return null;}}
function save(t){try{if(t)window.localStorage.setItem(TOKEN_KEY,t);else window.localStorage.removeItem(TOKEN_KEY);}catch(e){}}
var views=['v-idle','v-busy','v-item','v-msg','v-key','v-menu'];
function show(v){for(var i=0;i<views.length;i++)$(views[i]).classList.toggle('hide',views[i]!==v);document.body.setAttribute('data-view',v);}
function stopIdle(){if(idleT){clearTimeout(idleT);idleT=null;}var b=$('bar');b.style.transition='none';b.style.width='0';}
function startIdle(secs){stopIdle();var b=$('bar');void b.offsetWidth;b.style.width='100%';void b.offsetWidth;b.style.transition='width '+secs+'s linear';b.style.width='0';idleT=setTimeout(function(){idleT=null;if(mode==='result'||mode==='msg')toIdle();},secs*1000);}
function toIdle(){mode=token?'idle':'pair';stopIdle();if(!token){pairScreen('');return;}show('v-idle');document.body.setAttribute('data-state','idle');refocus();}
function msg(k,sub,a,state){mode='msg';$('m-msg').innerHTML=two(k,a)+(sub?two(sub):'');show('v-msg');document.body.setAttribute('data-state',state||k);startIdle(C.idle);}
function pill(state){var p=$('pill');p.className=state;$('pilltxt').textContent=one(state==='ok'?'chk_status_ok':state==='down'?'chk_status_down':state==='off'?'chk_status_offline':'chk_status_wait');document.body.setAttribute('data-pill',state);}
function call(path,form,ms){
  var ctl=window.AbortController?new AbortController():null,timer=null;
  var body=[];for(var k in form)if(form.hasOwnProperty(k))body.push(encodeURIComponent(k)+'='+encodeURIComponent(form[k]));
  var p=fetch(path,{method:'POST',headers:{'Content-Type':'application/x-www-form-urlencoded','X-Checker-Token':token||''},body:body.join('&'),cache:'no-store',credentials:'omit',redirect:'error',signal:ctl?ctl.signal:undefined})
    .then(function(r){return r.text().then(function(t){var j=null;try{j=JSON.parse(t);}catch(e){}return {status:r.status,j:j};});});
  var guard=new Promise(function(ok,bad){timer=setTimeout(function(){if(ctl)ctl.abort();bad(new Error('timeout'));},ms||C.timeout);});
  return Promise.race([p,guard]).then(function(r){clearTimeout(timer);return r;},function(e){clearTimeout(timer);throw e;});
}
function unpaired(){token=null;save(null);mode='msg';stopIdle();pairScreen('chk_unpaired');}
function clean(raw){var s='',c;raw=String(raw==null?'':raw);for(var i=0;i<raw.length;i++){c=raw.charCodeAt(i);if(c>=0x660&&c<=0x669)c-=0x630;else if(c>=0x6F0&&c<=0x6F9)c-=0x6C0;s+=String.fromCharCode(c);}
  s=s.replace(/^[\s]+|[\s]+$/g,'');if(!s.length)return {e:'empty'};if(s.length>64)return {e:'too_long'};if(/[^\x20-\x7e]/.test(s))return {e:'bad_char'};return {c:s};}
function submit(raw){
  if(mode==='key'){keySubmit(raw);return;}
  if(mode==='menu'||!token)return;
  var x=clean(raw);if(x.e==='empty')return;
  var my=++seq;stopIdle();
  // the last answer goes first: never an old price on the screen while a new one is asked
  $('name').textContent='';$('alt').textContent='';$('price').innerHTML='';$('unit').textContent='';$('notes').innerHTML='';
  if(x.e){msg('chk_malformed','chk_scan_again',null,'malformed');return;}
  mode='busy';$('m-busy').innerHTML=two('chk_checking');show('v-busy');document.body.setAttribute('data-state','busy');
  var t0=Date.now();
  call('/api/checker/lookup',{code:x.c}).then(function(r){
    if(my!==seq)return;
    if(Date.now()-t0>C.timeout){msg('chk_unavailable','chk_ask_cashier',null,'unavailable');return;}
    if(r.status===401){unpaired();return;}
    if(r.status===429){msg('chk_slow',null,null,'slow');return;}
    if(r.status!==200||!r.j){msg('chk_unavailable','chk_ask_cashier',null,'unavailable');pill('down');return;}
    pill('ok');render(r.j);
  },function(){if(my!==seq)return;msg('chk_unavailable','chk_ask_cashier',null,'unavailable');pill(navigator.onLine===false?'off':'down');hello(3000);});
}
function render(j){
  var st=j.status;
  if(st==='not_found'){msg('chk_not_found','chk_ask_cashier',null,'not_found');return;}
  if(st==='malformed'){msg('chk_malformed','chk_scan_again',null,'malformed');return;}
  if(st==='not_weighed'){msg('chk_not_weighed','chk_ask_cashier',null,'not_weighed');return;}
  if(st==='bad_label'){msg('chk_bad_label','chk_scan_again',null,'bad_label');return;}
  if(st!=='ok'){msg('chk_unavailable','chk_ask_cashier',null,'unavailable');return;}
  mode='result';
  $('name').textContent=j.name||'';$('alt').textContent=j.alt||'';$('alt').setAttribute('dir','auto');$('name').setAttribute('dir','auto');
  var cur=j.currency?'<small>'+esc(j.currency)+'</small>':'';
  var notes=[],unit='';
  if(j.kind==='variants'){$('price').innerHTML=esc(j.from)+(j.to!==j.from?' – '+esc(j.to):'')+cur;unit=one('chk_variants',[j.variants]);notes.push('<span>'+esc(one('chk_variants_sub'))+'</span>');}
  else{
    $('price').innerHTML=esc(j.price)+cur;
    if(j.kind==='weighed')unit=one('chk_weight',[j.qty,j.unit])+' · '+one('chk_per_unit',[j.unit_price+(j.currency?' '+j.currency:''),j.unit]);
    else if(j.kind==='pack')unit=one('chk_pack',[j.qty]);
    else unit=j.unit?one('chk_per_unit',['',j.unit]).replace(/^\s+/,''):one('chk_per_piece');
  }
  $('unit').textContent=unit;
  if(j.was)notes.push('<span class=""was"">'+esc(one('chk_was',[j.was+(j.currency?' '+j.currency:'')]))+'</span>');
  if(j.offer)notes.push('<span class=""offer"">'+esc(one('chk_offer',[j.offer]))+'</span>');
  if(j.offer_hint)notes.push('<span class=""offer"">'+esc(one('chk_offer_hint',[j.offer_hint]))+'</span>');
  if(j.options)notes.push('<span>'+esc(one('chk_options',[j.options]))+'</span>');
  if(j.vat)notes.push('<span>'+esc(one('chk_vat',[j.vat]))+'</span>');
  if(j.service)notes.push('<span>'+esc(one('chk_service',[j.service]))+'</span>');
  $('notes').innerHTML=notes.join('');
  show('v-item');document.body.setAttribute('data-state','found');startIdle(C.idle);
}
function hello(delay){
  if(helloT)clearTimeout(helloT);
  helloT=setTimeout(function(){helloT=null;
    if(!token){return;}
    if(navigator.onLine===false){pill('off');hello(3000);return;}
    call('/api/checker/hello',{}).then(function(r){
      if(r.status===401){unpaired();return;}
      if(r.status===200&&r.j&&r.j.ok){pill('ok');if(r.j.idle)C.idle=r.j.idle;if(r.j.shop!=null){C.shop=r.j.shop;$('shop').textContent=C.shop;}hello(10000);return;}
      pill('down');hello(3000);
    },function(){pill(navigator.onLine===false?'off':'down');hello(3000);});
  },delay||0);
}
// the on-screen keypad (pairing code, a typed barcode, the menu PIN): keys write into the same hidden box a scanner types into
function keypad(kind){
  keyKind=kind;mode='key';stopIdle();inp.value='';$('entry').textContent='';$('m-keyerr').textContent='';
  $('m-key').innerHTML=two(kind==='pair'?'chk_pair_title':kind==='pin'?'chk_menu_pin':'chk_type_code')+(kind==='pair'?two('chk_pair_help'):'');
  var keys=['1','2','3','4','5','6','7','8','9',kind==='pair'&&!token?'c':'x','0','ok'],pad=$('pad');pad.innerHTML='';
  for(var i=0;i<keys.length;i++){(function(k){var b=document.createElement('button');b.type='button';b.tabIndex=-1;
    b.textContent=k==='ok'?(kind==='pair'?one('chk_pair_btn'):one('chk_ok')):k==='x'?one('chk_cancel'):k==='c'?one('chk_clear'):k;
    if(k==='ok')b.className='go';if(k==='x'||k==='c')b.className='cl';b.setAttribute('data-k',k);
    b.addEventListener('pointerdown',function(e){e.preventDefault();});
    b.addEventListener('click',function(e){e.preventDefault();
      if(k==='ok'){var v=inp.value;inp.value='';keySubmit(v);}
      else if(k==='x'){keyKind='';inp.value='';toIdle();}
      else if(k==='c'){inp.value='';mirror();}
      else{inp.value+=k;mirror();}
      refocus();});
    pad.appendChild(b);})(keys[i]);}
  show('v-key');document.body.setAttribute('data-state','key-'+kind);refocus();
}
function mirror(){var v=inp.value;$('entry').textContent=keyKind==='pin'?v.replace(/./g,'\u2022'):v;}
function keySubmit(v){
  var k=keyKind;
  if(k==='code'){keyKind='';mode='idle';submit(v);return;}
  if(k==='pair'){pair(v);return;}
  if(k==='pin'){menuPin=v;call('/api/checker/menu',{pin:v}).then(function(r){
      if(r.status===401&&r.j&&r.j.error==='unpaired'){unpaired();return;}
      if(r.status===200&&r.j&&r.j.ok){openMenu();return;}
      menuPin='';$('m-keyerr').textContent=one(r.j&&r.j.error==='no_pin'?'chk_menu_no_pin':r.status===429?'chk_slow':'chk_menu_bad_pin');inp.value='';mirror();
    },function(){menuPin='';$('m-keyerr').textContent=one('chk_unavailable');});}
}
function pair(code){
  var c=String(code||'').replace(/[^0-9\u0660-\u0669\u06F0-\u06F9]/g,'');
  call('/api/checker/pair',{code:c}).then(function(r){
    if(r.status===200&&r.j&&r.j.ok&&r.j.token){token=r.j.token;save(token);if(r.j.idle)C.idle=r.j.idle;keyKind='';pill('ok');toIdle();hello(10000);return;}
    $('m-keyerr').textContent=one(r.status===429?'chk_slow':'chk_pair_bad');inp.value='';mirror();
  },function(){$('m-keyerr').textContent=one('chk_unavailable');});
}
function pairScreen(why){keypad('pair');if(why){$('m-key').innerHTML=two(why,null)+two('chk_unpaired_sub')+$('m-key').innerHTML;document.body.setAttribute('data-state','unpaired');}}
function openMenu(){mode='menu';keyKind='';inp.value='';$('m-menu').innerHTML=two('chk_menu_title');show('v-menu');document.body.setAttribute('data-state','menu');
  if(menuT)clearTimeout(menuT);menuT=setTimeout(function(){menuPin='';if(mode==='menu')toIdle();},30000);}
$('b-close').addEventListener('click',function(){menuPin='';toIdle();});
$('b-full').addEventListener('click',function(){var d=document.documentElement;try{(d.requestFullscreen||d.webkitRequestFullscreen).call(d);}catch(e){}toIdle();});
$('b-unpair').addEventListener('click',function(){var pin=menuPin;menuPin='';call('/api/checker/unpair',{pin:pin}).then(function(){unpaired();},function(){unpaired();});});
$('typebtn').addEventListener('pointerdown',function(e){e.preventDefault();});
$('typebtn').addEventListener('click',function(){if(!token){pairScreen('');return;}keypad('code');});
// the hidden menu: hold the shop name for three seconds
var sh=$('shop');
sh.addEventListener('pointerdown',function(){if(pressT)clearTimeout(pressT);pressT=setTimeout(function(){pressT=null;if(token)keypad('pin');},3000);});
['pointerup','pointerleave','pointercancel'].forEach(function(n){sh.addEventListener(n,function(){if(pressT){clearTimeout(pressT);pressT=null;}});});
// the scanner: Enter or Tab ends a code; a fast burst with no suffix ends after a short pause
inp.addEventListener('keydown',function(e){
  var k=e.key||'',kc=e.keyCode||0;
  if(k==='Enter'||k==='Tab'||kc===13||kc===9){e.preventDefault();if(autoT){clearTimeout(autoT);autoT=null;}var v=inp.value;inp.value='';gaps=[];if(mode==='key'){keySubmit(v);}else submit(v);return;}
  if(k==='Escape'&&mode==='key'){e.preventDefault();inp.value='';toIdle();return;}
  var now=Date.now();if(lastKey&&now-lastKey<1000)gaps.push(now-lastKey);else gaps=[];lastKey=now;
});
inp.addEventListener('input',function(){
  if(mode==='key'){mirror();return;}
  if(autoT)clearTimeout(autoT);
  autoT=setTimeout(function(){autoT=null;var v=inp.value;if(v.length<8||gaps.length<6)return;var sum=0;for(var i=0;i<gaps.length;i++)sum+=gaps[i];if(sum/gaps.length>35)return;inp.value='';gaps=[];submit(v);},180);
});
function refocus(){if(document.activeElement!==inp){try{inp.focus({preventScroll:true});}catch(e){try{inp.focus();}catch(e2){}}}}
inp.addEventListener('blur',function(){setTimeout(refocus,0);});
document.addEventListener('pointerdown',function(){setTimeout(refocus,0);},true);
document.addEventListener('visibilitychange',function(){if(!document.hidden){if(mode==='result'||mode==='msg'||mode==='busy'){seq++;toIdle();}refocus();hello(0);}});
window.addEventListener('focus',refocus);
window.addEventListener('online',function(){hello(0);});
window.addEventListener('offline',function(){pill('off');});
document.addEventListener('contextmenu',function(e){e.preventDefault();});
setInterval(refocus,1000);
try{if(navigator.wakeLock&&navigator.wakeLock.request)navigator.wakeLock.request('screen').catch(function(){});}catch(e){}
// start: the shop's name, the texts, the pairing from the QR's #pair=code (never sent to the till as a URL)
$('shop').textContent=C.shop||'';$('m-idle').innerHTML=two('chk_scan_here')+two('chk_scan_sub');$('typebtn').textContent=one('chk_type_code');
$('b-full').textContent=one('chk_menu_fullscreen');$('b-unpair').textContent=one('chk_menu_unpair');$('b-close').textContent=one('chk_menu_close');
pill('wait');token=load();
var m=/[#&]pair=([0-9]{8})/.exec(location.hash||'');
try{if(location.hash)history.replaceState(null,'',location.pathname+location.search);}catch(e){}
document.body.classList.remove('boot');
if(m){token=null;save(null);keypad('pair');pair(m[1]);}
else if(!token){pairScreen('');}
else{toIdle();hello(0);}
window.__checker={state:function(){return {mode:mode,view:document.body.getAttribute('data-view'),state:document.body.getAttribute('data-state'),pill:document.body.getAttribute('data-pill'),focus:document.activeElement===inp,paired:!!token,seq:seq};}};
})();";
    }
}
