/*
 * Decides whether an email address must be refused. IsRejectEmail returns true when the address
 * fails a format pattern or when its domain exactly equals an entry of the blocked-domain array,
 * and false otherwise. Only the blocked-domain case calls ShowMessage, which raises an error box
 * naming the address before the method returns; a malformed address is refused without any
 * message. The class is static and keeps no state besides that fixed array, so calls need no
 * particular order.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;

namespace VELVARIA.Helpers.Validation
{
    /// <summary>
    /// Правило проверки на наличие запрещённого почтового сервиса в email
    /// </summary>
    public static class EmailValidationRule
    {
        private static string[] BlockedDomains =
        {
            "list.ru", "bk.ru", "inbox.ru", "mail.ua", "yandex.ua", "ad.mail.ru", "afisha.yandex.ru", "aflt.market.yandex.ru",
            "aj-https.mail.ru", "an.yandex.ru", "api.browser.yandex.net", "api.browser.yandex.ru", "api.browser.yandex.ua",
            "api-maps.yandex.ru", "api.ok.ru", "api.vk.com", "audience.yandex.ru", "auth.mail.ru", "autorenew.drweb.com", "auto.ru",
            "avatars.mds.yandex.net", "avia.yandex.ru", "avt-18.foto.mail.ru", "avt-7.foto.mail.ru", "awaps.yandex.net", "awaps.yandex.ru",
            "bar-navig.yandex.ru", "beta.tst.maps.yandex.ru", "binupdate.mail.ru", "browser.yandex.ru", "brozen.yandex.ru", "bs-metadsp.yandex.ru",
            "bs.yandex.ru", "c1.dev.drweb.com", "c2.dev.drweb.com", "c6.dev.drweb.com", "calendar.yandex.ru", "cdn.connect.mail.ru", "cdn.yandex.net",
            "certificate.mobile.yandex.net", "clck.yandex.ru", "clientapi.mail.ru", "company.yandex.ru", "connect.mail.ru", "connect.ok.ru",
            "content.foto.my.mail.ru", "courier.online.yandex.net", "d1.ce.bc.a1.top.mail.ru", "d2.cf.b1.a0.top.mail.ru", "d3.c2.b1.a0.top.mail.ru",
            "d5.c3.ba.a1.top.mail.ru", "d5.cc.b6.a1.top.mail.ru", "d6.c2.ba.a0.top.mail.ru", "d6.cd.b2.a2.top.mail.ru", "d7.cd.b1.a2.top.mail.ru",
            "d7.cf.b5.a0.top.mail.ru", "d8.c8.b1.a2.top.mail.ru", "d8.ce.b0.a0.top.mail.ru", "d9.c4.b5.a1.top.mail.ru", "d9.cd.ba.a1.top.mail.ru",
            "d9.ce.ba.a0.top.mail.ru", "da.c8.b1.a2.top.mail.ru", "da.c8.bd.a0.top.mail.ru", "da.c9.be.a1.top.mail.ru", "data.amigo.mail.ru",
            "db.c7.b2.a1.top.mail.ru", "db.c8.be.a1.top.mail.ru", "delivery.yandex.ru", "dev.odnoklassniki.ru", "direct.yandex.ru", "disk.yandex.ru",
            "dnl-00.geo.kaspersky.com", "dnl-01.geo.kaspersky.com", "dnl-02.geo.kaspersky.com", "dnl-03.geo.kaspersky.com", "dnl-04.geo.kaspersky.com",
            "dnl-05.geo.kaspersky.com", "dnl-06.geo.kaspersky.com", "dnl-07.geo.kaspersky.com", "dnl-08.geo.kaspersky.com", "dnl-09.geo.kaspersky.com",
            "dnl-10.geo.kaspersky.com", "dnl-11.geo.kaspersky.com", "dnl-12.geo.kaspersky.com", "dnl-13.geo.kaspersky.com", "dnl-14.geo.kaspersky.com",
            "dnl-15.geo.kaspersky.com", "dnl-16.geo.kaspersky.com", "dnl-17.geo.kaspersky.com", "dnl-18.geo.kaspersky.com", "dnl-19.geo.kaspersky.com",
            "dns.yandex.ru", "download.cdn.yandex.net", "drweb.ru", "e.mail.ru", "emx.mail.ru", "export.yandex.ru", "export.yandex.ua", "favicon.yandex.net",
            "fotki.yandex.ru", "geocode-maps.yandex.ru", "imap.mail.ru", "imap.yandex.com", "imap.yandex.ru", "img1.imgsmail.ru", "img-fotki.yandex.ru",
            "img.go.mail.ru", "img.yandex.net", "imv4.vk.com", "informer.yandex.ru", "ipmcloud.kaspersky.com", "jgo.maps.yandex.net", "kaspersky.com",
            "kaspersky.ru", "kassa.yandex.ru", "kiks.yandex.fr", "kinopoisk.ru", "ksn-crypto-a-p2p.geo.kaspersky.com", "ksn-crypto-a-stat.geo.kaspersky.com",
            "likemore-fe.go.mail.ru", "likemore-go.imgsmail.ru", "login.vk.com", "mail.ru", "mail.yandex.ru", "mail.yandex.ua", "maps.yandex.az",
            "maps.yandex.by", "maps.yandex.fr", "maps.yandex.kz", "maps.yandex.ru", "maps.yandex.ua", "market.yandex.ru", "mc.yandex.ru",
            "mc.yandex.ua", "mdata.yandex.net", "mediator.imgsmail.ru", "mediator.mail.ru", "metrika.yandex.ru", "metro.yandex.ru",
            "mobile.yandex.net", "m.ok.ru", "money.yandex.ru", "mpandroid-filin.mail.ru", "mra.mail.ru", "mrds.mail.ru", "music.yandex.by",
            "music.yandex.ru", "music.yandex.ua", "m.vk.com", "mxs.mail.ru", "mx.yandex.net", "mx.yandex.ru", "my.mail.ru", "news.yandex.ru",
            "n.maps.yandex.ru", "oauth.vk.com", "oauth.yandex.ru", "odnoklassniki.ru", "ok.ru", "old.maps.yandex.ua", "partner.yandex.ru",
            "passport.yandex.az", "passport.yandex.by", "passport.yandex.com", "passport.yandex.fr", "passport.yandex.kg", "passport.yandex.kz",
            "passport.yandex.lt", "passport.yandex.lv", "passport.yandex.ru", "passport.yandex.ua", "pass.yandex.ru", "pdd.yandex.ru", "push-me.mail.ru",
            "push.yandex.ua", "pu.vk.com", "queuev4.vk.com", "r3.mail.ru", "rabota.yandex.ru", "radio.yandex.ua", "rasp.yandex.ru", "realty.yandex.ru",
            "refresh-bkg.activation-v2.kaspersky.com", "registrator.mobile.yandex.net", "report.appmetrica.yandex.net", "r.mail.ru",
            "rosenberg.appmetrica.yandex.net", "rs.mail.ru", "s.amigo.mail.ru", "sba.yandex.net", "service.amigo.mail.ru",
            "share.yandex.net", "share.yandex.ru", "site.yandex.net", "site.yandex.ru", "softexport.yandex.net", "soft.export.yandex.ru",
            "sovetnik.market.yandex.ru", "spdy3.mob.maps.yandex.net", "spdy3-proxy.maps.yandex.net", "spdy.mob.maps.yandex.net",
            "speechkit.yandex.ru", "speller.yandex.net", "sprav.yandex.ru", "startup.ios.mobile.yandex.net", "startup.mobile.private.voice.yandex.net",
            "startup.mobile.yandex.net", "statchecker.yandex.ru", "static-maps.yandex.ru", "static-mon.yandex.net", "stat.yandex.ru", "stg.odnoklassniki.ru",
            "storage.ape.yandex.net", "sync.disk.yandex.net", "tamtam.ok.ru", "tapoc.trbo.yandex.net", "taxi.yandex.ru", "tech.yandex.ru", "telephony.yandex.ru",
            "test.ok.ru", "time.yandex.ru", "top-fwz1.mail.ru", "top.mail.ru", "touch.kaspersky.com", "touch.otvet.mail.ru", "translate.yandex.ru",
            "travel.yandex.ru", "tv.yandex.ru", "update.drweb.com", "update.geo.drweb.com", "up.odnoklassniki.ru", "video-tub-com.yandex.net",
            "video-tub-ua.yandex.net", "vk.com", "webdav.yandex.ru", "webmaster.yandex.ru", "wi2geo.mobile.yandex.net", "widgets.yandex.net",
            "www.connect.mail.ru", "www.kinopoisk.ru", "www.mail.ru", "www.odnoklassniki.ru", "www.ok.ru", "www.vk.com",
            "www.yandex.com", "www.yandex.ru", "xml.binupdate.mail.ru", "xmlbinupdate.mail.ru", "xml.yandex.ru", "yandexdatafactory.com", "yandex.fr",
            "yandex.ru", "yandex.net", "yandex.st", "yandex.ua", "ya.ru", "ysa-static.passport.yandex.ru", "zen.yandex.ru"
        };

        /// <summary>
        /// Returns true to refuse and false to accept, so callers must treat true as a failed
        /// check. A null address reaches Regex.IsMatch, which throws ArgumentNullException; an
        /// empty string simply fails the pattern and is refused.
        /// </summary>
        public static bool IsRejectEmail(string email)
        {
            var regex = new Regex(@"\A(?:[A-z0-9!#$%&'*+/=?^_`{|}~-]+(?:\.[A-z0-9!#$%&'*+/=?^_`{|}~-]+)*@(?:[a-z0-9](?:[a-z0-9-]*[a-z0-9])?\.)+[a-z0-9](?:[a-z0-9-]*[a-z0-9])?)\Z");
            if (regex.IsMatch(email))
            {
                // Neither side of the pattern admits '@', so a matching address splits into
                // exactly two parts and index 1 holds the full domain.
                var domain = email.Split('@').ToArray();
                // This is a linear scan that stops at the first equal entry, so the order of the
                // array doesn't change the result.
                foreach (var d in BlockedDomains)
                {
                    if (domain[1] == d)
                    {
                        ShowMessage(email);
                        return true;
                    }
                }
                // A well-formed address whose domain isn't listed is accepted.
                return false;
            }
            // A malformed address is refused without a message, unlike the blocked-domain path.
            return true;
        }
        /// <summary>
        /// Combines the refused address with a fixed notice about restricted mail services and
        /// shows it through LANLARELMessageBox.ShowOK with an error icon. It returns nothing, so
        /// whatever the box returns is ignored.
        /// </summary>
        private static void ShowMessage(string email)
        {
            // The address comes first, and the notice follows on separate lines started by "\n".
            LANLARELMessageBox.ShowOK(email + "\nОбмін повідомленнями через сервіси Mail.ru та Яндекс обмежений!" +
                "\nДоступ до цих сервісів може бути заблокований інтернет-провайдерами відповідно до указу Президента України № 133/2017",
                MessageBoxImage.Error);
        }
    }
}
