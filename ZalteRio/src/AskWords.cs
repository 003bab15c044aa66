/*
 * Builds read-only keyword tables used to recognise what a typed question is about. The tables
 * cover weighted phrases per intent key, phrases asking for a breakdown, named time periods,
 * weekday names, "last N days" templates, filler words and Latin-script marker words. The static
 * constructor fills every table once, before the first access to any field, so a caller never sees
 * a half-built table. There are two parallel sets. The first holds Latin, Arabic-script and
 * Devanagari entries. The second (the MlBn fields plus Manglish and Banglish) holds Latin,
 * Malayalam and Bengali entries, and uses the same keys and weights wherever both sets have a key.
 * The class only stores strings and does no matching itself.
 */
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Net.Http;
using System.Security.Cryptography;

namespace ZalteRio {
    /// <summary>
    /// The fields are static readonly, so they cannot be reassigned after the static constructor
    /// finishes. The arrays and dictionaries they point to can still be written to, though. Any
    /// code in the assembly that edits an entry changes it for every later reader in the process.
    /// </summary>
    internal static class AskWords {
        /// <summary>
        /// Maps an intent key such as "sales" or "hr_payroll" to phrases, each paired with an
        /// integer weight from 2 to 5. Key lookups use the default string comparer, so they are
        /// ordinal and case-sensitive. One phrase can sit under several keys with different
        /// weights, so a phrase alone does not pick a single intent. For example, "supplier" has
        /// weight 4 under "suppliers" and 3 under "proc_late", and "late" has 3 under "proc_late"
        /// and 5 under "hr_late".
        /// </summary>
        public static readonly System.Collections.Generic.Dictionary<string, (string w, int wt)[]> Intents;
        /// <summary>
        /// Maps a breakdown dimension ("cashier", "branch", "hour" or "tender") to plain phrases
        /// with no weights. Some phrases also appear in Intents under another meaning. For example,
        /// "visa" and "فيزا" are tender phrases here and also hr_docs phrases in Intents.
        /// </summary>
        public static readonly System.Collections.Generic.Dictionary<string, string[]> Breaks;
        /// <summary>
        /// An array of (key, phrases) pairs rather than a dictionary, so the seven periods keep the
        /// order in which the constructor declares them. A key may in principle repeat without
        /// error, since nothing here enforces uniqueness.
        /// </summary>
        public static readonly (string key, string[] w)[] Periods;
        /// <summary>
        /// Ordered Monday through Sunday. This differs from DayOfWeek numbering, where Sunday is 0
        /// and Monday is 1. An index into this array is therefore not the enum value: index 0 holds
        /// Monday, so the dow field has to be read instead.
        /// </summary>
        public static readonly (DayOfWeek dow, string[] w)[] Weekdays;
        /// <summary>
        /// Templates containing the literal token "{n}" where a count goes. They are stored as
        /// written, and nothing in this class puts a number in. With n = 7, "last {n} days" stands
        /// for the text "last 7 days".
        /// </summary>
        public static readonly string[] LastNDays;
        /// <summary>
        /// Filler words in all three scripts of the first set. Some of them also occur inside
        /// intent phrases. "left" is both a stop word and a "product" phrase, and "عندنا" is a stop
        /// word while "عندنا كام" is a product phrase. So removing stop words before matching would
        /// change which phrases can still match.
        /// </summary>
        public static readonly string[] Stop;
        /// <summary>
        /// Latin-script words. "kitna" appears twice, and duplicates stay as separate elements
        /// because an array does not merge them. Several entries ("kitna", "hai", "kya", "batao")
        /// are also in Stop.
        /// </summary>
        public static readonly string[] Hinglish;
        /// <summary>
        /// Latin-script words, some mixing letters and digits such as "embare7" and "3and". Several
        /// entries ("el", "kam", "eh", "fe", "ana", "3and", "3andena") are also in Stop, and
        /// "embare7" is also a "yesterday" phrase in Periods.
        /// </summary>
        public static readonly string[] Arabizi;
        /// <summary>
        /// Has the same shape as Intents. It holds 26 keys, and each key carries the same weight as
        /// the same key in Intents. It has no entries for the six hr_ keys. Reading one of those
        /// through the indexer throws KeyNotFoundException, while TryGetValue returns false.
        /// </summary>
        public static readonly System.Collections.Generic.Dictionary<string, (string w, int wt)[]> IntentsMlBn;
        /// <summary>
        /// Uses the same four dimension keys as Breaks. Most of its script entries end in "*".
        /// </summary>
        public static readonly System.Collections.Generic.Dictionary<string, string[]> BreaksMlBn;
        /// <summary>
        /// Uses the same seven period keys, in the same order, as Periods, so both arrays can be
        /// walked the same way.
        /// </summary>
        public static readonly (string key, string[] w)[] PeriodsMlBn;
        /// <summary>
        /// Ordered Monday through Sunday, like Weekdays. The same caution applies: position does
        /// not equal the DayOfWeek value.
        /// </summary>
        public static readonly (DayOfWeek dow, string[] w)[] WeekdaysMlBn;
        /// <summary>
        /// "{n}" templates for the second set. Several end in "*" after the day word, and the
        /// asterisk is stored as part of the string.
        /// </summary>
        public static readonly string[] LastNDaysMlBn;
        /// <summary>
        /// Filler words for the second set. They include one- and two-letter Latin tokens such as
        /// "e", "te", "er" and "ke", and "ke" is also in Stop.
        /// </summary>
        public static readonly string[] StopMlBn;
        /// <summary>
        /// Latin-script words. Several ("innu", "innale", "vilpana", "labham") also appear as
        /// period or intent phrases in the MlBn tables, and "ethra", "undo" and "ente" are also in
        /// StopMlBn.
        /// </summary>
        public static readonly string[] Manglish;
        /// <summary>
        /// Latin-script words. Several ("ajke", "gotokal", "koto", "ache", "baki"-style forms such
        /// as "bakir") also appear in PeriodsMlBn, IntentsMlBn or StopMlBn.
        /// </summary>
        public static readonly string[] Banglish;

        /// <summary>
        /// Pairs every phrase with the same weight, so each intent line states its weight once. For
        /// example, W(3, "sales", "sale") returns [("sales", 3), ("sale", 3)]. Phrase order is
        /// kept, duplicate phrases give duplicate pairs, and zero phrases give an empty array. The
        /// result is an unnamed tuple array, yet it fits the (string w, int wt)[] dictionary values
        /// because tuple element names are not part of the type's identity. A null kws would throw
        /// at kws.Length, but every call here passes literals.
        /// </summary>
        private static (string, int)[] W(int w, params string[] kws) {
            // The result has exactly one slot per phrase, so index i of the result always
            // corresponds to kws[i].
            var a = new (string, int)[kws.Length];
            for (int i = 0; i < kws.Length; i++) a[i] = (kws[i], w);
            return a;
        }

        /// <summary>
        /// The runtime runs this at most once and guards it against concurrent first access. If any
        /// initializer here threw, the type would stay uninitialised, and every later access to
        /// AskWords would throw TypeInitializationException. No table reads another, so the order
        /// of the assignments below does not matter.
        /// </summary>
        static AskWords() {
            // This initializer uses the ["key"] = value form, which calls the indexer setter. A
            // repeated key therefore silently replaces the earlier list instead of throwing, as
            // the Add form would. Each key's value is built by W, so every phrase under one key
            // has the same weight.
            Intents = new System.Collections.Generic.Dictionary<string, (string w, int wt)[]> {
                // Multi-word phrases such as "how much did we make" sit beside single words in the
                // same list. Entries ending in "*", such as "مبيعا*", keep the asterisk as part of
                // the string, because W copies each string unchanged. This list holds "आमदनी" and
                // "aamdani" twice each, which gives two identical pairs for each.
                ["sales"] = W(3, "sales","sale","sold","sell","selling","revenue","turnover","takings","income","how much did we make","how much did we sell","how much did we do","total","مبيعات","مبيعا*","بيع","بعنا","بعت","بعتو","بعتوا","بيعنا","الغله","غله","ايراد*","ايرادات","دخل","دخلنا","حصيله","شقد بعنا","قديش بعنا","كم بعنا","بعنا كام","بعنا بكام","mabi3at","mabee3at","mabe3at","mabi3aat","bi3na","be3na","bi3t","b3na","ghalla","ghala","da5l","dakhl","बिक्री","सेल","बेचा","बेची","बिका","बिकी","कमाई","आमदनी","आमदनी","बिक्री कितनी","bikri","bikree","becha","bechi","bika","biki","kamai","kamaai","aamdani","aamdani","bechaa","فروخت","سیل","بیچا","بیچی","کمائی","آمدنی","بکری","بکا"),
                ["compare"] = W(4, "compare","comparison","compared","vs","versus","than yesterday","than last week","difference","better than","worse than","up or down","against yesterday","قارن","مقارنه","بالمقارنه","مقابل","عن امبارح","عن امس","عن الاسبوع","احسن من","اقل من امبارح","اكتر من امبارح","اكثر من امس","الفرق","فرق","2aren","qaren","mo2arna","mukarna","तुलना","मुकाबले","से ज्यादा","से कम","कल से","tulna","mukable","mukabla","se zyada","se jyada","compare karo","موازنہ","مقابلے","مقابلہ","سے زیادہ","muqabla","muqable"),
                ["top"] = W(3, "top","best","best selling","best seller*","most sold","sold the most","sold most","sells the most","selling most","sells most","what sells","popular","bestseller*","most popular","اكثر مبيعا","الاكثر مبيعا","اكتر حاجه","اكثر صنف","احسن صنف","اكتر صنف","الاكثر","بيتباع اكتر","اكثر شي","اكتر حاجه بتتباع","اكثر شيء","aktar","akthar","a7san","सबसे ज्यादा बिक","सबसे ज्यादा","सबसे ज़्यादा","टॉप","sabse jyada","sabse zyada","sabse jada","zyada bika","سب سے زیادہ","زیادہ بکنے","ٹاپ","سب سے زیادہ بکنے"),
                ["slow"] = W(4, "slow","slow moving","least sold","not selling","worst","worst selling","dead stock","doesnt sell","not sold","nothing sold","least","اقل مبيعا","الاقل مبيعا","مش بيتباع","ما بيتباع","ما ينباع","مابيتباعش","واقف","راكد","اقل صنف","بطيء","الراكد","مش ماشي","a2al","wa2ef","rakid","सबसे कम बिक","सबसे कम","नहीं बिक","नहीं बिकता","sabse kam","nahi bik","nahin bik","slow chal","سب سے کم","نہیں بک","کم بکنے","نہیں بکتا"),
                ["move"] = W(4, "move","move to","transfer to","send to","what to move","should i move","could move","relocate","redistribute","move stock","transfer stock","انقل","ننقل","نقل","نقله","ينقل","ينتقل","يتنقل","تنقل","انقل ايه","حول","نحول","احول","ابعت","نبعت","ابعت ايه","ابعتله","تحويل","تحويل بضاعه","an2el","ana2el","na2el","ab3at","neb3at","7awel","na7wel","भेजूं","भेजूँ","भेजें","भेज दूं","ट्रांसफर","ट्रांसफ़र","मूव","bhejun","bheju","bhejen","bhej du","transfer karo","move karo","kya bheju","بھیجوں","بھیجیں","بھیج دوں","منتقل","ٹرانسفر","کیا بھیجوں"),
                ["profit"] = W(3, "profit","profits","margin","margins","gross profit","net profit","markup","mark up","earned","ربح","ارباح","الربح","مكسب","المكسب","كسبنا","صافي","هامش","فايده","الفايده","ربحنا","rebh","reb7","ar ba7","arba7","maksab","kesebna","kasabna","मुनाफा","मुनाफ़ा","प्रॉफिट","फायदा","फ़ायदा","मार्जिन","munafa","munaafa","fayda","faayda","faida","margin kitna","منافع","نفع","فائدہ","منافع کتنا"),
                ["low"] = W(3, "low","running low","running out","run out","low stock","reorder","need to order","need to buy","shortage","out of stock","sold out","finished","stock","short","ناقص","نواقص","قرب يخلص","هيخلص","قربت تخلص","قارب على النفاد","نفد","نفذ","خلص","خلصت","خلصان","اللي خلص","محتاجين نطلب","نطلب ايه","ناقصين","مخلص","قاعد يخلص","المخزون","مخزون","مفيش","na2es","nawa2es","5ales","khalas","5eles","5elset","makhzoon","कम स्टॉक","स्टॉक कम","खत्म","ख़त्म","स्टॉक","khatam","khatm","stock kam","kam stock","khatam ho","ختم","کم سٹاک","سٹاک کم","اسٹاک کم","سٹاک","اسٹاک"),
                ["expiring"] = W(4, "expire","expires","expiring","expiry","expired","best before","going bad","near expiry","out of date","expiration","صلاحيه","الصلاحيه","صلاحيت*","تنتهي","بينتهي","هينتهي","انتهاء","منتهي","اكسباير","منتهيه","تاريخ الانتهاء","قرب ينتهي","salahia","salahya","salahiya","expire","एक्सपायर","समाप्ति","एक्सपायरी","expiry","kharab hone","میعاد","ایکسپائر","ایکسپائری","میعاد ختم"),
                ["wh_transit"] = W(5, "in transit","on the way","on its way","transit","what is in transit","transfers on the way","not received","not received yet","waiting to be received","pending transfers","open transfers","في الطريق","فالطريق","اللي في الطريق","تحت النقل","قيد النقل","التحويلات المفتوحه","لسه ما وصلش","ما وصلش","لم تصل","لم يستلم","ما اتستلمش","البضاعه اللي في الطريق","fel tari2","fi el tari2","fil tareeq","lessa ma wesletsh","रास्ते में","ट्रांजिट","ट्रांज़िट","पहुंचा नहीं","पहुँचा नहीं","नहीं पहुंचा","raaste mein","raste me","rastey mein","nahi pahuncha","transit mein","راستے میں","ٹرانزٹ","نہیں پہنچا","پہنچا نہیں","raste mein","nahin pohncha"),
                ["wh_batch"] = W(5, "batch","batch number","lot number","serial","serial number","imei","recall","where is batch","where is serial","which batch","باتش","تشغيله","التشغيله","رقم التشغيله","رقم اللوط","اللوط","سيريال","السيريال","الرقم التسلسلي","رقم تسلسلي","استرجاع","سحب التشغيله","batch","tashgheela","serial","बैच","बैच नंबर","सीरियल","सीरियल नंबर","लॉट नंबर","रिकॉल","batch kahan","serial kahan","بیچ نمبر","بیچ","سیریل","سیریل نمبر","لاٹ نمبر","ریکال"),
                ["assets"] = W(5, "asset","assets","fixed asset*","asset register","book value","net book value","nbv","depreciation","depreciated","how many assets","our assets","equipment value","اصول","الاصول","اصولنا","الاصول الثابته","اصول ثابته","الاهلاك","اهلاك","القيمه الدفتريه","قيمه دفتريه","صافي القيمه الدفتريه","المعدات والاجهزه","العهده","osool","2osool","el osool","ahlak","ehlak","संपत्ति","सम्पत्ति","एसेट","एसेट्स","स्थायी संपत्ति","मूल्यह्रास","डेप्रिसिएशन","बुक वैल्यू","sampatti","sampati","assets kitne","book value kitni","اثاثے","اثاثہ","اثاثوں","مستقل اثاثے","فرسودگی","بک ویلیو","اثاثہ جات","asasay","asase"),
                ["owed"] = W(4, "owe me","owes me","owe us","owes us","who owes","debt","debts","debtor*","receivable*","on credit","on account","credit customers","outstanding","customers owe","customer balance*","owing","instalment*","installment*","overdue","late payment*","مين عليه","عليهم","عليه فلوس","ديون","الديون","الاجل","اجل","المديونيات","مديون*","متاخرات","حساب العملاء","العملاء عليهم","الشكك","شكك","دين","منو عليه","طالبين","اقساط","قسط","الاقساط","متاخر","3aleh","3alehom","3aleeh","deyoun","doyoun","agel","a2sat","2est","उधार","बकाया","किसका बाकी","किस्त","किश्त","udhar","udhaar","baqaya","bakaya","kiska baki","kaun dega","kisht","qist","kist","ادھار","بقایا","واجب الادا","قسطیں","قسط","کس کا باقی"),
                ["suppliers"] = W(4, "supplier","suppliers","vendor","vendors","i owe","we owe","do i owe","do we owe","payable*","pay suppliers","bills to pay","مورد*","الموردين","موردين","علينا","علينا كام","مديونين","لازم ندفع","مستحق علينا","للموردين","التجار","الشركات","mowared","mowarideen","3alena","3aleina","सप्लायर","आपूर्तिकर्ता","देना है","हमें देना","supplier","dena hai","hume dena","humko dena","dena baki","سپلائر","ہمیں دینا","دینا ہے","سپلائرز"),
                ["proc_waiting"] = W(4, "approval","approvals","approve","to approve","awaiting approval","pending approval","pending approvals","waiting for approval","waiting for my approval","needs my approval","purchase request*","requisition*","موافقه","موافقتي","موافقتى","الموافقه","الموافقات","موافقات","اعتماد","اعتمد","يعتمد","اعتمادي","طلبات الشراء","طلب شراء","مستني موافقتي","محتاج موافقتي","mwaf2a","mowaf2a","e3temad","eatemad","मंज़ूरी","मंजूरी","अप्रूवल","अप्रूव","स्वीकृति","खरीद अनुरोध","manzoori","manjuri","manzuri","approval chahiye","منظوری","منظور","اپروول","خریداری کی درخواست","manzoori ke liye"),
                ["proc_late"] = W(3, "late","overdue","delayed","behind","not delivered","supplier","suppliers","vendor","vendors","late delivery","late deliveries","late order*","overdue order*","متاخر","متأخر","اتاخر","متاخرين","تاخير","مورد*","الموردين","موردين","ماوصلش","ما وصل","لسه ماوصلش","met2akher","meta5er","mowared","लेट","देर","देरी","सप्लायर","late","deri","supplier","دیر","تاخیر","سپلائر","سپلائرز"),
                ["expenses"] = W(5, "expense claim*","claims","my claims","expense*","petty cash","reimburse*","reimbursement*","outstanding claims","claims waiting","staff expenses","مصروفات","المصروفات","مصاريف","المصاريف","مطالبات","المطالبات","مطالبات المصروفات","النثريه","نثريه","المصروفات النثريه","مصروفات نثريه","صندوق النثريه","masareef","masrofat","masarif","nathreya","nasreya","खर्च","खर्चे","खर्चों","क्लेम","पेटी कैश","रीइम्बर्स","kharcha","kharche","claim kitne","اخراجات","خرچ","خرچے","کلیم","پیٹی کیش","واپسی رقم","kharch","akhrajat"),
                ["subscriptions"] = W(5, "subscription","subscriptions","subscribers","subscriber","my subscriptions","mrr","recurring","memberships","membership","monthly plans","اشتراك","الاشتراك","اشتراكات","الاشتراكات","اشتراكاتي","المشتركين","مشتركين","مشترك","باقات شهريه","الباقات الشهريه","eshterak","eshterakat","moshtarkeen","सब्सक्रिप्शन","सदस्यता","सदस्यताएं","सब्सक्राइबर","subscription","سبسکرپشن","سبسکرپشنز","رکنیت","ممبرشپ"),
                ["projects"] = W(5, "project","projects","my projects","project status","how are my projects","jobs in progress","مشروع","المشروع","مشاريع","المشاريع","مشروعات","المشروعات","مشاريعي","مشاريعنا","mashroo3","mashro3","masharee3","masharie3","प्रोजेक्ट","प्रोजेक्ट्स","परियोजना","परियोजनाएं","projects","پروجیکٹ","پروجیکٹس","پراجیکٹ","منصوبے"),
                ["crm"] = W(5, "who should i call","who to call","who do i call","slipping","slipping away","customers slipping","at risk customers","customers at risk","churn","churning","lost customers","win back","gone quiet","stopped coming","not coming back","customers who stopped","اكلم مين","اتصل بمين","مين اكلمه","مين اتصل بيه","العملاء اللي بطلوا","بطلوا ييجوا","بطلوا يجوا","العملاء اللي بعدوا","عملاء بعدوا","عملاء في خطر","بمن اتصل","من أتصل به","العملاء المنقطعين","العملاء المتوقفين","akalem meen","atasel bemeen","batalo yego","किसे फोन करूं","किसको फोन करूं","किसे कॉल करूं","ग्राहक छूट रहे","ग्राहक नहीं आ रहे","जो ग्राहक आना बंद","kise phone karun","kisko call karun","grahak chhoot rahe","کس کو فون کروں","کسے فون کروں","کس کو کال کروں","گاہک چھوڑ رہے","گاہک نہیں آ رہے","kis ko phone karun"),
                ["drawer"] = W(4, "drawer","in the drawer","in the till","cash on hand","open shift","open shifts","shift","shifts","cash register","float","how much cash","الدرج","درج","الخزنه","الخزينه","خزنه","في الدرج","الورديه","ورديه","ورديات","الشيفت","شيفت","فلوس الدرج","النقديه","كاشير مفتوح","dorg","el dorg","wardeya","wardiya","khazna","दराज","गल्ला","गल्ले","शिफ्ट","कैश कितना","galla","galle","gallay","drawer","shift","دراز","گلہ","گلے","شفٹ","کیش کتنا"),
                ["refunds"] = W(4, "refund","refunds","refunded","return","returns","returned","void","voids","voided","cancel","cancelled","canceled","money back","مرتجع","مرتجعات","المرتجعات","رجع","رجعوا","استرجاع","استرداد","ملغي","ملغيه","الغاء","الغيت","اتلغت","اتلغى","مرجوع","mortaga3","morta3","elgha2","rag3","raga3","रिफंड","वापसी","रद्द","वापस","रिटर्न","refund","wapsi","vapsi","radd","cancel","return","واپسی","ریفنڈ","منسوخ","کینسل","واپس"),
                ["receipt"] = W(2, "receipt","invoice","bill","ticket","find receipt","show receipt","فاتوره","ايصال","وصل","فاتوره رقم","رقم","fatora","fatoura","fatura","रसीद","बिल","चालान","raseed","rasid","bill","رسید","بل","انوائس"),
                ["product"] = W(3, "price","price of","how much is","how much does","left","stock of","left in stock","how many left","do we have","in stock","how many do we have","quantity of","سعر","بكام","بكم","سعره","كام سعر","فاضل","باقي","فاضل كام","عندنا كام","متوفر","كم باقي","كم سعر","قديش سعر","كم عندنا","be kam","bkam","bekam","fadel","3andena","3andna","se3r","कीमत","दाम","रेट","भाव","कितने बचे","कितना बचा","स्टॉक में","kimat","keemat","daam","rate","bhav","kitne bache","kitna bacha","kitna hai stock","قیمت","ریٹ","کتنے بچے","کتنا بچا","qeemat","keemat"),
                ["open"] = W(4, "open orders","open tables","unpaid","held","on hold","pending","pending orders","tables open","parked","not paid","open bills","طلبات مفتوحه","الطلبات المفتوحه","ترابيزات","الترابيزات","طاولات","معلق","معلقه","مش مدفوع","لسه ما دفعش","اوردرات","اوردر مفتوح","الطلبات المعلقه","الطاولات","tarabeza","tarabezat","orders maftou7a","खुले ऑर्डर","पेंडिंग","बाकी ऑर्डर","टेबल","pending","khule order","khule orders","زیر التوا","اوپن آرڈر","پینڈنگ","ٹیبل"),
                ["alerts"] = W(4, "alert","alerts","anything wrong","anything suspicious","suspicious","problem","problems","issue","issues","red flag","red flags","warning","warnings","theft","تنبيه","تنبيهات","التنبيهات","حاجه غلط","في حاجه غلط","مشاكل","مشكله","تحذير","تحذيرات","سرقه","مريب","شي غلط","tanbeeh","tanbihat","moshkela","mashakel","7aga ghalat","अलर्ट","चेतावनी","गड़बड़","गडबड","कुछ गलत","alert","gadbad","garbar","kuch galat","الرٹ","انتباہ","گڑبڑ","کچھ غلط"),
                ["help"] = W(3, "help","what can you","what can i ask","menu","start","commands","how to use","options","مساعده","ساعدني","تقدر تعمل ايه","اسال ايه","قائمه","اسال","تعرف ايه","mosa3da","sa3edni","मदद","क्या पूछ","madad","help karo","مدد","کیا پوچھ"),
                ["hr_late"] = W(5, "late","who is late","who's late","came late","late today","not in yet","who is in","who's in","clocked in","who clocked","absent","who is absent","didn't come","not here","متاخر","متأخر","تاخر","تأخر","من تاخر","من تأخر","مين اتاخر","مين متاخر","اتاخر","اتاخروا","تاخروا","المتاخرين","متاخرين","المتاخرون","مين جه","مين جاء","مين حضر","مين موجود","مين لسه ماجاش","غايب","مين غايب","الغياب","تاخير","متأخرين","الحضور","met2akher","meta5er","meen et2a5ar","meen gih","ghayeb","meen ghayeb","ta5eer","लेट","देर से","कौन लेट","कौन देर","कौन आया","कौन नहीं आया","गैरहाज़िर","अनुपस्थित","late","kaun late","der se","kaun aaya","kaun nahi aaya","gair hazir","دیر","کون دیر","کون لیٹ","کون آیا","کون نہیں آیا","غیر حاضر","حاضری"),
                ["hr_leave"] = W(5, "on leave","leave","vacation","holiday","holidays","who is off","who's off","day off","days off","who is on leave","annual leave","sick leave","time off","اجازه","اجازات","في اجازه","مين في اجازه","مين اجازه","اجازته","عطله","مين غايب الاسبوع","اجازه مرضيه","agaza","agazat","fe agaza","meen fe agaza","3otla","छुट्टी","छुट्टी पर","कौन छुट्टी","अवकाश","chutti","chhutti","kaun chutti","chutti par","چھٹی","چھٹی پر","کون چھٹی","رخصت"),
                ["hr_docs"] = W(5, "documents","document","expiring documents","documents expiring","visa","visas","passport","passports","emirates id","labour card","licence expiring","contract expiring","papers","expiring papers","مستندات","المستندات","اوراق","الاوراق","ورق","فيزا","الفيزا","اقامه","الاقامه","جواز","جوازات","بطاقه العمل","الهويه","عقد ينتهي","عقود","ورق بينتهي","مستندات بتنتهي","mostanadat","wara2","awra2","visa","e2ama","gawaz","gawazat","दस्तावेज़","दस्तावेज","कागज़","कागज","वीज़ा","वीजा","पासपोर्ट","अमीरात आईडी","documents","kagaz","kagaj","visa","passport","دستاویز","دستاویزات","کاغذ","کاغذات","ویزا","پاسپورٹ","اقامہ","شناختی"),
                ["hr_payroll"] = W(5, "payroll","salaries","salary","wages","wage bill","pay run","how much is payroll","payroll this month","staff pay","staff cost","total salaries","مرتبات","المرتبات","رواتب","الرواتب","مرتب","راتب","اجور","الاجور","كشف المرتبات","المرتبات الشهر ده","مرتبات الشهر","ماهيات","moratabat","elmoratabat","rawateb","morattab","rateb","ogoor","सैलरी","तनख्वाह","वेतन","पगार","पेरोल","salary","tankhwah","tankhah","vetan","payroll","pagar","تنخواہ","تنخواہیں","پے رول","اجرت","معاوضہ"),
                ["hr_overtime"] = W(5, "overtime","over time","extra hours","ot hours","ot this week","who worked overtime","overtime this week","extra time","اوفر تايم","اوفرتايم","ساعات زياده","ساعات اضافيه","وقت اضافي","اضافي","الاضافي","مين اشتغل زياده","ساعات الاضافي","overtime","sa3at zeyada","sa3at edafeya","edafy","edafi","ओवरटाइम","ओवर टाइम","एक्स्ट्रा घंटे","अतिरिक्त घंटे","overtime","extra ghante","zyada ghante","jyada ghante","اوور ٹائم","اوورٹائم","اضافی گھنٹے","زائد گھنٹے","اضافی وقت"),
                ["hr_labour"] = W(5, "labour cost","labor cost","labour","labor","staff cost today","wages today","labour percentage","labour percent","cost of staff","people cost","labour today","sales per labour hour","labour hour","تكلفه العماله","تكلفة العمالة","العماله","تكلفه الموظفين","تكلفة الموظفين","تكلفه الشغاله","نسبه العماله","نسبة العمالة","العماله النهارده","تكلفه الناس","مصاريف الموظفين","taklefet el3omala","el3omala","taklefet elmowazafeen","nesbet el3omala","लेबर कॉस्ट","लेबर","स्टाफ कॉस्ट","स्टाफ का खर्च","मजदूरी","श्रम लागत","labour cost","labor cost","staff kharch","staff ka kharcha","mazdoori","لیبر کاسٹ","لیبر","عملے کی لاگت","مزدوری","عملے کا خرچ","محنت کی لاگت"),
            };
            // Each value is a plain string array inferred from new[]{...}, with no weights.
            // Phrases here overlap with Intents. For example, "staff" and "cashier" style words
            // sit under cashier, and "shift" is absent here but present under "drawer" in Intents.
            Breaks = new System.Collections.Generic.Dictionary<string, string[]> {
                ["cashier"] = new[]{"by cashier","per cashier","each cashier","cashiers","cashier","who sold","by staff","per employee","by employee","staff","كل كاشير","الكاشير","الكاشيرات","كاشير","مين باع","مين بيبيع","موظف","موظفين","الموظفين","منو باع","kasheer","cashier","कैशियर","किसने बेचा","kisne becha","cashier wise","کیشیئر","کس نے بیچا","kis ne becha"},
                ["branch"] = new[]{"by branch","per branch","each branch","branches","branch wise","all branches","every branch","فرع","فروع","الفروع","كل فرع","far3","foroo3","शाखा","शाखाओं","ब्रांच","branch","برانچ","شاخ","شاخوں"},
                ["hour"] = new[]{"by hour","hourly","per hour","each hour","busiest hour","peak hour","which hour","busiest time","peak time","hours","بالساعه","كل ساعه","انهي ساعه","اي ساعه","ساعه الذروه","ساعات","الساعه","sa3a","bel sa3a","घंटे","हर घंटे","किस घंटे","ghante","har ghante","kis ghante","گھنٹے","ہر گھنٹے"},
                ["tender"] = new[]{"by payment","payment method","payment methods","tender","cash and card","cash or card","cash card","card","طريقه الدفع","كاش وفيزا","كاش ولا فيزا","فيزا","كارت","بطاقه","شبكه","visa","kart","कैश कार्ड","कार्ड","नकद","naqad","cash card","کارڈ","نقد","کیش کارڈ"},
            };
            // The more specific periods are declared before the general ones that their phrases
            // contain. "day before yesterday" contains "yesterday", "اول امبارح" contains
            // "امبارح", "last week" contains "week" and "last month" contains "month". A scan that
            // stops at the first period whose phrase occurs in the text would therefore pick the
            // specific period. Reversing the order would let "yesterday" win for "day before
            // yesterday".
            Periods = new[] {
                ("day_before", new[]{"day before yesterday", "اول امبارح", "اول امس", "قبل امس", "awel embare7", "awel imbare7", "परसों", "parson", "parso", "پرسوں"}),
                ("last_week", new[]{"same day last week", "last week", "previous week", "past week", "الاسبوع اللي فات", "الاسبوع الي فات", "الاسبوع الماضي", "الاسبوع السابق", "الاسبوع الي طاف", "الاسبوع اللي طاف", "الاسبوع المنصرم", "الاسبوع اللى فات", "esbo3 elly fat", "el esbo3 elly fat", "esbo3 ely fat", "el esbo3 ely fat", "पिछले हफ्ते", "पिछले हफ़्ते", "पिछले सप्ताह", "pichle hafte", "pichhle hafte", "pichle week", "پچھلے ہفتے", "گزشتہ ہفتے"}),
                ("last_month", new[]{
                    "last month", "previous month", "past month", "الشهر اللي فات", "الشهر الي فات", "الشهر الماضي", "الشهر السابق", "الشهر اللي طاف", "الشهر الي طاف", "الشهر اللى فات",
                    "el shahr elly fat", "shahr elly fat", "el shahr ely fat", "पिछले महीने", "pichle mahine", "pichhle mahine", "pichle month", "پچھلے مہینے", "گزشتہ مہینے"}),
                ("week", new[]{
                    "this week", "week so far", "the week", "this weeks", "الاسبوع ده", "هالاسبوع", "هذا الاسبوع", "الاسبوع الحالي", "الاسبوع دا", "الاسبوع", "el esbo3 da", "elesbo3", "el esbo3", "esbo3",
                    "इस हफ्ते", "इस हफ़्ते", "इस सप्ताह", "is hafte", "is week", "اس ہفتے", "اس ہفتہ"}),
                ("month", new[]{
                    "this month", "month to date", "the month", "الشهر ده", "هالشهر", "هذا الشهر", "الشهر الحالي", "الشهر دا", "الشهر", "el shahr da", "elshahr", "el shahr",
                    "इस महीने", "is mahine", "is month", "اس مہینے", "اس ماہ"}),
                ("yesterday", new[]{"yesterday", "yday", "امبارح", "مبارح", "امس", "البارحه", "البارح", "embare7", "imbare7", "mbare7", "embareh", "imbareh", "el bar7a",
                    "ams", "कल", "kal", "kl", "کل", "گزشتہ روز"}),
                ("today", new[]{"today", "today's", "todays", "so far today", "tonight", "this day", "النهارده", "النهارد", "انهارده", "النهاردا", "اليوم", "هاليوم",
                    "naharda", "el naharda", "elnaharda", "enharda", "nharda", "el youm", "elyoum", "el yom", "alyom", "el nharda",
                    "आज", "aaj", "aj", "اج", "آج"}),
            };
            // Each day lists full names plus short forms such as "mon", "tues" and "thurs", and
            // some days have two spellings of the same name ("پیر" and "پير"). The Saturday entry
            // "ہفتے کے دن" shares "ہفتے" with week phrases in Periods such as "اس ہفتے". Text
            // containing it can therefore hit both tables.
            Weekdays = new[] {
                (DayOfWeek.Monday, new[]{"monday","mon","الاثنين","الاتنين","اثنين","اتنين","el etnein","el etnen","सोमवार","somvar","somwar","پیر","پير"}),
                (DayOfWeek.Tuesday, new[]{"tuesday","tue","tues","الثلاثاء","التلات","الثلاثا","ثلاثاء","el talat","मंगलवार","mangalvar","mangalwar","منگل"}),
                (DayOfWeek.Wednesday, new[]{"wednesday","wed","الاربعاء","الاربع","اربعاء","el arba3","बुधवार","budhvar","budhwar","بدھ"}),
                (DayOfWeek.Thursday, new[]{"thursday","thu","thurs","الخميس","خميس","el 5amees","el khamis","गुरुवार","guruvar","guruwar","जुम्मेरात","جمعرات"}),
                (DayOfWeek.Friday, new[]{"friday","fri","الجمعه","جمعه","el gom3a","el gum3a","el jom3a","शुक्रवार","shukravar","shukrawar","جمعہ"}),
                (DayOfWeek.Saturday, new[]{"saturday","sat","السبت","سبت","el sabt","शनिवार","shanivar","shaniwar","ہفتے کے دن","سنیچر"}),
                (DayOfWeek.Sunday, new[]{"sunday","sun","الاحد","الحد","احد","el 7ad","el had","रविवार","ravivar","raviwar","اتوار"}),
            };
            // Each template places "{n}" where the count goes: in the middle ("last {n} days"),
            // after a prefix ("الـ{n} ايام اللي فاتت") or at the start ("{n} ايام اللي فاتت"). So
            // the count is not always preceded by a word.
            LastNDays = new[] { "last {n} days", "past {n} days", "previous {n} days", "اخر {n} ايام", "اخر {n} يوم", "الـ{n} ايام اللي فاتت", "{n} ايام اللي فاتت", "akher {n} ayam", "पिछले {n} दिन", "pichle {n} din", "پچھلے {n} دن", "گزشتہ {n} دن" };
            // Includes both question words ("how", "what", "كم", "कितना", "کتنا") and possessives
            // ("our", "my", "हमारे"). Some of these words also occur inside intent phrases such as
            // "how much is" and "how many left". Stripping them first would leave those phrases
            // unable to match word for word.
            Stop = new[] { "the","of","is","are","a","an","how","much","many","what","whats","what's","do","we","have","left","in","for","our","my","me",
                "tell","show","please","pls","about","there","any","and","it","its","now","currently","still","us","give","get",
                    "هو","هي","ايه","اي","كام","عندنا","في","فى","من","هل","كم","لو","سمحت","قولي","قول","وريني","اعرف","عايز","عاوز","ابغى","ابي","شو","ايش","وش","بتاع","بتاعه",
                    "حق","على","عن","ده","دي","دا","كده","يا","لسه","الان","دلوقتي","حاليا",
                    "el","fe","fi","kam","eh","ah","3and","3andena","ana","law","sama7t",
                    "का","की","के","है","हैं","कितना","कितने","कितनी","क्या","में","मे","बताओ","बताइए","अभी","हमारे","पास",
                    "ka","ki","ke","hai","hain","kitna","kitne","kitni","kya","mein","me","batao","abhi","hamare","paas","pas",
                    "کا","کی","کے","ہے","ہیں","کتنا","کتنے","کتنی","کیا","میں","بتاؤ","ابھی","ہمارے","پاس" };
            // Mostly common words in Latin script, such as "aaj", "kal" and "kitna". "kitna"
            // appears at the start and again near the end of the list.
            Hinglish = new[] { "aaj","kal","kitna","kitni","kitne","hai","hain","kya","kaun","kisne","becha","bechi","bikri","hafte","mahine","dena","udhar","udhaar","wapsi",
                "sabse","bacha","bache","galla","munafa","batao","hua","hui","kitna","paisa","paise" };
            // Contains a few short tokens ("el", "eh", "fe", "ya") that can also occur in ordinary
            // Latin-script text, plus period words such as "naharda", "esbo3" and "shahr" that
            // also appear in Periods.
            Arabizi = new[] { "el","naharda","elnaharda","embare7","imbare7","mabi3at","bi3na","kam","eh","3and","3andena","fe","ana","ely","elly","esbo3","shahr","dorg",
                "mortaga3","3aleh","fadel","bkam","be3na","keda","ma3","ya" };

            // Built with the same W helper and indexer-initializer form as Intents. Each key's
            // weight matches Intents, e.g. receipt 2, wh_transit 5. The six hr_ keys are not
            // present here.
            IntentsMlBn = new System.Collections.Generic.Dictionary<string, (string w, int wt)[]> {
                // Malayalam and Bengali entries mostly end in "*", while most Latin-script entries
                // here do not. In both cases the asterisk is just a character stored in the
                // string, and W keeps it as-is.
                ["sales"] = W(3, "വിൽപ്പന*","വില്പന*","വിറ്റ*","കച്ചവട*","കളക്ഷൻ*","കലക്ഷൻ*","സെയിൽ*","വരുമാന*","vilpana","vilppana","vittu","vittathu","kachavadam","kachodam","varumanam",
                    "বিক্রি*","বিক্রয়*","বেচা*","সেল*","কালেকশন*","আয়*","bikrir","bechakena","bikribatta"),
                ["compare"] = W(4, "താരതമ്യ*","കംപെയർ*","വ്യത്യാസ*","അപേക്ഷിച്ച്","ഒത്തുനോക്ക*","tharathamyam","tharathamyappeduthu",
                    "তুলনা*","কম্পেয়ার*","পার্থক্য*","চেয়ে বেশি","চেয়ে কম","tulona","tulonay"),
                ["top"] = W(3, "ഏറ്റവും കൂടുതൽ","കൂടുതൽ വിറ്റ*","കൂടുതൽ വിൽ*","ടോപ്പ*","ബെസ്റ്റ് സെല്ല*","ettavum kooduthal","kooduthal vittathu","kooduthal vitta","kooduthal vittu",
                    "সবচেয়ে বেশি","সবচাইতে বেশি","বেশি বিক্রি*","টপ*","বেস্ট সেলার*","জনপ্রিয়*","sobcheye beshi","shobcheye beshi","beshi bikri"),
                ["slow"] = W(4, "ഏറ്റവും കുറവ്*","ഏറ്റവും കുറച്ച്","കുറച്ച് വിറ്റ*","കുറവ് വിറ്റ*","വിൽക്കാത്ത*","വിറ്റുപോകാത്ത*","അനങ്ങാത്ത*","സ്ലോ*","ettavum kuravu","kuravu vitta","vilkkatha","vilkatha","vittupokatha",
                    "সবচেয়ে কম","সবচাইতে কম","কম বিক্রি*","বিক্রি হয় না","বিক্রি হচ্ছে না","চলে না","চলছে না","অচল*","sobcheye kom","shobcheye kom","kom bikri","bikri hoy na","chole na"),
                ["profit"] = W(3, "ലാഭ*","മാർജിൻ*","മാർജിന*","പ്രോഫിറ്റ*","ആദായ*","labham","laabham","labam","লাভ*","মুনাফা*","প্রফিট*","মার্জিন*","lav","labh","laav"),
                ["wh_transit"] = W(5, "വഴിയിൽ","വഴിയിലുള്ള*","എത്തിയിട്ടില്ല*","ട്രാൻസിറ്റ്*","vazhiyil","ethiyittilla","পথে","পথে আছে","পৌঁছায়নি","ট্রানজিট*","pothe","pouchayni"),
                ["wh_batch"] = W(5, "ബാച്ച്*","സീരിയൽ*","ലോട്ട് നമ്പർ*","batch evide","serial evide","ব্যাচ*","সিরিয়াল*","লট নম্বর*","batch kothay","serial kothay"),
                ["assets"] = W(5, "ആസ്തി*","അസറ്റ്*","അസറ്റു*","സ്ഥിര ആസ്തി*","ഡിപ്രീസിയേഷൻ*","മൂല്യത്തകർച്ച*","ബുക്ക് വാല്യു*","aasthi","asthi","asset ethra",
                    "সম্পদ*","অ্যাসেট*","স্থায়ী সম্পদ*","অবচয়*","ডেপ্রিসিয়েশন*","বুক ভ্যালু*","sompod","shompod","asset koto"),
                ["move"] = W(4, "മാറ്റ*","മാറ്റണം","അയയ്ക്ക*","അയക്ക*","ട്രാൻസ്ഫർ*","ട്രാൻസ്ഫര*","maattanam","mattanam","maattuka","ayakkanam","ayakku",
                    "পাঠা*","পাঠাব","পাঠাবো","পাঠান","সরা*","ট্রান্সফার*","pathabo","pathao","pathabe","transfer korbo"),
                ["low"] = W(3, "സ്റ്റോക്ക് കുറവ്*","സ്റ്റോക്ക് കുറഞ്ഞ*","കുറവുള്ള*","തീർന്ന*","തീരാറായ*","സ്റ്റോക്ക*","ഓർഡർ ചെയ്യേണ്ട*","വാങ്ങേണ്ട*","theernnu","theernu","theerarayi","stock kuravu","kuravulla",
                    "স্টক কম","কম স্টক","স্টক শেষ","শেষ হয়ে*","ফুরিয়ে*","ফুরাচ্ছে","স্টক*","অর্ডার করতে হবে","কিনতে হবে","কম আছে","কমে গেছে","কমে আসছে","কম পড়েছে","stock kom","kom stock","stock shesh","furiye","shesh hoye","kom ache"),
                ["expiring"] = W(4, "എക്സ്പയർ*","എക്സ്പയറി*","കാലാവധി*","ഡേറ്റ് കഴിയ*","തീയതി കഴിയ*","kalavadhi","expiry date",
                    "মেয়াদ*","এক্সপায়ার*","এক্সপায়ারি*","meyad","meyadi"),
                ["owed"] = W(4, "കടം","കടത്ത*","കടമാ*","കടക്കാര*","കുടിശ്ശിക*","തരാനുള്ള*","തരാനുണ്ട*","കിട്ടാനുള്ള*","കിട്ടാനുണ്ട*","തവണ*","അടവ*",
                    "kadam","kadathil","kadakkar","kudishika","tharanullathu","tharanulla","kittanulla","thavana",
                    "বাকি*","বকেয়া*","পাওনা*","ধার*","কিস্তি*","baki","bakir","bokeya","bokeya","paona","dhar","kisti"),
                ["suppliers"] = W(4, "സപ്ലയർ*","സപ്ലയറ*","സപ്ലൈയർ*","കൊടുക്കാനുള്ള*","കൊടുക്കാനുണ്ട*","കൊടുക്കേണ്ട*","kodukkanulla","kodukkanullathu","kodukkanund",
                    "সাপ্লায়ার*","সরবরাহকারী*","দেনা*","দিতে হবে","আমাদের দিতে","পরিশোধ করতে হবে","dite hobe","amader dite"),
                ["proc_waiting"] = W(4, "അംഗീകാര*","അംഗീകരിക്ക*","അപ്രൂവ*","വാങ്ങൽ അപേക്ഷ*","angeekaram","angikaram","approval venam","অনুমোদন*","অ্যাপ্রুভ*","ক্রয় অনুরোধ*","onumodon","anumodon"),
                ["proc_late"] = W(3, "വൈകി*","വൈകുന്ന*","താമസി*","സപ്ലയർ*","സപ്ലയറ*","vaiki","vaikunnu","thamasichu","দেরি*","দেরিতে","লেট","সাপ্লায়ার*","সরবরাহকারী*","deri","derite"),
                ["expenses"] = W(5, "ചെലവ്*","ചെലവു*","ക്ലെയിം*","പെറ്റി ക്യാഷ്*","റീഇംബേഴ്സ്*","chelav","chelavu","claim ethra","খরচ*","ক্লেইম*","ক্লেম*","পেটি ক্যাশ*","খরচের দাবি*","khoroch","khorcha","claim koto"),
                ["subscriptions"] = W(5, "സബ്സ്ക്രിപ്ഷ*","വരിക്കാര*","അംഗത്വ*","subscriptionukal","সাবস্ক্রিপশন*","সদস্যতা*","গ্রাহক সদস্য*","subscriptiongulo"),
                ["projects"] = W(5, "പ്രോജക്റ്റ*","പ്രൊജക്റ്റ*","പ്രോജക്ട*","projectukal","প্রজেক্ট*","প্রকল্প*","projectgulo"),
                ["crm"] = W(5, "ആരെ വിളിക്കണം","ആരെ വിളിക്കേണ്ടത്","വരാത്ത കസ്റ്റമർ*","വിട്ടുപോകുന്ന കസ്റ്റമർ*","aare vilikkanam","কাকে ফোন করব","কাকে কল করব","যে কাস্টমাররা আসছে না","হারিয়ে যাওয়া কাস্টমার*","kake phone korbo"),
                ["drawer"] = W(4, "ഡ്രോയർ*","ഡ്രോയറ*","പെട്ടി*","ക്യാഷ് പെട്ടി*","ഗല്ല*","ഷിഫ്റ്റ*","ക്യാഷ് എത്ര","കയ്യിലുള്ള ക്യാഷ്","petti","kaashpetti","cashpetti","galla petti",
                    "ড্রয়ার*","ক্যাশবাক্স*","ক্যাশ বাক্স*","ক্যাশে কত","ক্যাশ কত","শিফট*","হাতে নগদ","cash box","cashbox","cashe koto"),
                ["refunds"] = W(4, "റീഫണ്ട*","റിട്ടേണ*","തിരിച്ചുതന്ന*","തിരിച്ചെടുത്ത*","തിരിച്ചു നൽകിയ*","വോയ്ഡ*","റദ്ദാക്ക*","ക്യാൻസല*","thirichu","thirichedutha","thirike",
                    "রিফান্ড*","রিটার্ন*","ফেরত*","বাতিল*","ভয়েড*","ক্যানসেল*","ferot","ferat","batil"),
                ["receipt"] = W(2, "രസീത*","റസീത*","ബില്ല*","ബിൽ","ഇൻവോയ്സ*","raseethu","raseed","raseedu",
                    "রসিদ*","রশিদ*","বিল*","মেমো*","ইনভয়েস*","rosid","roshid","memo"),
                ["product"] = W(3, "വില","വിലയ*","റേറ്റ*","എത്ര ബാക്കി","എത്രയെണ്ണം*","സ്റ്റോക്കുണ്ടോ","ബാക്കിയുണ്ട*","vila","vilayenthu","vilayethra","ethra bakki","stock undo",
                    "দাম*","রেট*","কয়টা আছে","কতগুলো*","কত আছে","স্টকে কত","স্টকে আছে","dam","daam","koyta ache","koto ache"),
                ["open"] = W(4, "ഓപ്പൺ ഓർഡ*","തുറന്ന ബില്ല*","ഹോൾഡ*","പെൻഡിങ*","അടയ്ക്കാത്ത*","ഓപ്പൺ ടേബിള*","adakkatha","open bill",
                    "খোলা অর্ডার*","ওপেন অর্ডার*","হোল্ড*","পেন্ডিং*","অপরিশোধিত*","খোলা বিল*","খোলা টেবিল*","khola order","khola bill"),
                ["alerts"] = W(4, "അലേർട്ട*","പ്രശ്ന*","മുന്നറിയിപ്പ*","സംശയാസ്പദ*","മോഷണ*","തട്ടിപ്പ*","prashnam","prasnam",
                    "অ্যালার্ট*","এলার্ট*","সমস্যা*","সতর্ক*","চুরি*","গোলমাল*","সন্দেহজনক*","somossa","shomossha","somossha"),
                ["help"] = W(3, "സഹായ*","ഹെൽപ്പ*","എന്ത് ചോദിക്കാം","എന്തൊക്കെ ചോദിക്കാം","sahayam",
                    "সাহায্য*","হেল্প*","কী জিজ্ঞেস","কি জিজ্ঞেস","sahajjo","shahajjo"),
            };
            // The same four dimension keys as Breaks. "branch" has only three entries, all in
            // Malayalam or Bengali script, so Latin-script "branch" phrases exist only in Breaks.
            BreaksMlBn = new System.Collections.Generic.Dictionary<string, string[]> {
                ["cashier"] = new[]{"കാഷ്യർ","കാഷ്യറ*","ആര് വിറ്റു","സ്റ്റാഫ*","ജീവനക്കാര*","aaru vittu","ক্যাশিয়ার*","কে বিক্রি","স্টাফ*","কর্মী*","ke bikri"},
                ["branch"] = new[]{"ബ്രാഞ്ച*","ব্রাঞ্চ*","শাখা*"},
                ["hour"] = new[]{"മണിക്കൂ*","തിരക്കുള്ള സമയം","ഏത് സമയ*","manikkur","manikoor","ঘণ্টা*","ঘন্টা*","কোন সময়*","ব্যস্ত সময়*","ghonta","ghontay"},
                ["tender"] = new[]{"ക്യാഷും കാർഡും","ക്യാഷ് കാർഡ്","കാർഡ*","ক্যাশ ও কার্ড","ক্যাশ কার্ড","কার্ড*","নগদ*"},
            };
            // The seven keys appear in the same order as Periods. The specific-before-general
            // layout holds here too: "goto week" (last_week) comes before "ei week" (week). "কাল"
            // under yesterday also occurs inside "গতকাল*" in the same list.
            PeriodsMlBn = new[] {
                ("day_before", new[]{"മിനിഞ്ഞാന്ന്","മിനിയാന്ന്","മിനിഞ്ഞാന്നത്തെ","minjanu","minnjaannu","minyannu","গত পরশু","পরশু*","porshu","porsu"}),
                ("last_week", new[]{"കഴിഞ്ഞ ആഴ്ച*","പോയ ആഴ്ച*","kazhinja aazhcha","kazhinja azhcha","kazhinja week","গত সপ্তাহ*","আগের সপ্তাহ*","গত হপ্তা*","goto shoptah","goto saptah","goto week","ager shoptah"}),
                ("last_month", new[]{"കഴിഞ്ഞ മാസ*","പോയ മാസ*","kazhinja maasam","kazhinja masam","kazhinja month","গত মাস*","আগের মাস*","goto mash","goto mas","goto month","ager mash"}),
                ("week", new[]{"ഈ ആഴ്ച*","ഈയാഴ്ച*","ee aazhcha","ee azhcha","ee week","এই সপ্তাহ*","এ সপ্তাহ*","চলতি সপ্তাহ*","এই হপ্তা*","ei shoptah","ei saptah","ei week"}),
                ("month", new[]{"ഈ മാസ*","ee maasam","ee masam","ee month","এই মাস*","এ মাস*","চলতি মাস*","ei mash","ei mas","ei month"}),
                ("yesterday", new[]{"ഇന്നലെ","ഇന്നലത്തെ","ഇന്നലത്തേ*","innale","innalathe","ennale","গতকাল*","কাল","কালকে","কালকের","gotokal","kalke","kalker"}),
                ("today", new[]{"ഇന്ന്","ഇന്നത്തെ","ഇന്നു","ഇന്നത്തേ*","innu","innathe","আজ","আজকে","আজকের","ajke","ajker","aj"}),
            };
            // Each day lists a full script form ending in "*", a short script form and Latin
            // spellings. Saturday's short form "ശനി" and Latin "shani" are also prefixes of the
            // full form "ശനിയാഴ്ച*".
            WeekdaysMlBn = new[] {
                (DayOfWeek.Monday, new[]{"തിങ്കളാഴ്ച*","തിങ്കൾ","thinkal","thingal","সোমবার*","sombar","shombar"}),
                (DayOfWeek.Tuesday, new[]{"ചൊവ്വാഴ്ച*","ചൊവ്വ","chovva","মঙ্গলবার*","mongolbar"}),
                (DayOfWeek.Wednesday, new[]{"ബുധനാഴ്ച*","ബുധൻ","budhan","বুধবার*","budhbar"}),
                (DayOfWeek.Thursday, new[]{"വ്യാഴാഴ്ച*","വ്യാഴം","vyazham","বৃহস্পতিবার*","brihospotibar","bishudbar"}),
                (DayOfWeek.Friday, new[]{"വെള്ളിയാഴ്ച*","വെള്ളി","velli","velliyazhcha","শুক্রবার*","shukrobar","sukrobar"}),
                (DayOfWeek.Saturday, new[]{"ശനിയാഴ്ച*","ശനി","shani","শনিবার*","shonibar","sonibar"}),
                (DayOfWeek.Sunday, new[]{"ഞായറാഴ്ച*","ഞായർ","njayar","njayarazhcha","রবিবার*","রোববার*","robibar","robbar"}),
            };
            // Templates for the second set. Some keep "*" after the day word ("ദിവസ*", "দিন*"),
            // and some, such as "goto {n} din", have no asterisk.
            LastNDaysMlBn = new[] { "കഴിഞ്ഞ {n} ദിവസ*","അവസാന {n} ദിവസ*","kazhinja {n} divasam","kazhinja {n} days","গত {n} দিন*","শেষ {n} দিন*","বিগত {n} দিন*","goto {n} din","shesh {n} din" };
            // Includes very short Latin tokens ("e", "te", "ke", "er"). Some entries ("ethra",
            // "koto", "ache") also appear inside intent phrases such as "asset ethra" and "koto
            // ache". So removing them first would change which phrases still match.
            StopMlBn = new[]{"എത്ര","എത്രയാണ്","എന്ത്","എന്താണ്","ആണ്","ഉണ്ട്","ഉണ്ടോ","ഉള്ള","ഇപ്പോൾ","നമ്മുടെ","എന്റെ","പറയൂ","കാണിക്കൂ","ഒന്ന്","ഇനി","കൂടി",
                "ethra","enthu","entha","aanu","ano","undo","undu","ippol","nammude","ente","parayu","kanikku",
                "কত","কি","কী","আছে","এখন","আমাদের","আমার","বলুন","বলো","দেখাও","দেখান","টা","টি","এখনো","হয়েছে",
                "koto","ache","ase","akhon","ekhon","amader","amar","bolo","dekhao","hoyeche","hoise","er","e","te","ke"};
            // Latin-script words, many of them period or amount words ("innu", "innale",
            // "kazhinja", "maasam", "ethra"). These also appear in PeriodsMlBn, StopMlBn or
            // IntentsMlBn phrases.
            Manglish = new[]{"innu","innathe","innale","innalathe","ethra","enthu","entha","vittu","vittathu","vilpana","kachavadam","labham","kadam","theernnu","theernu",
                "kuravu","aazhcha","azhcha","maasam","masam","kazhinja","undo","undu","kodukkan","kodukkanulla","tharanulla","petti","kooduthal","aanu","ippol","vila","thavana","kudishika","raseethu","nammude","ente","ee"};
            // Latin-script words. Several ("koto", "ache", "hoyeche", "bolo", "dekhao") are also
            // in StopMlBn, and "ajke", "gotokal" and "kalke" are also "today" or "yesterday"
            // phrases in PeriodsMlBn.
            Banglish = new[]{"ajke","ajker","gotokal","kalke","kalker","koto","hoyeche","hoise","hoyse","hocche","koyta","ache","achhe","nei","lav","labh","bakir","bokeya","paona","dokan","shoptah","saptah","mash",
                "goto","ei","beshi","kom","dam","ferot","kisti","dite","hobe","bolo","dekhao","kar","kache","theke","rosid","sobcheye","shobcheye"};
        }
    }
}
