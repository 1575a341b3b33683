#!/usr/bin/env python3
"""Stand-in for the four portal sites that FreeSMS drives (Ezin, Paran, Megapass, Auction): not the real sites.

It is an HTTP proxy on 127.0.0.1 that plays the portals' hosts. Plain http requests arrive with absolute URLs; https
arrives as CONNECT host:443 and is answered with TLS under the certificate that stubs/start makes. The accounts come
from accounts.json beside this file; while it runs it keeps the sessions (by cookie), each account's sent messages,
counts and address book in memory. Pages are EUC-KR, in the markup that the providers' code reads.
Usage: portal.py PORT CERT KEY
"""
import html
import json
import os
import secrets
import ssl
import sys
import threading
from datetime import datetime
from http.cookies import SimpleCookie
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qsl, quote, urlsplit

HERE = os.path.dirname(os.path.abspath(__file__))
with open(os.path.join(HERE, "accounts.json"), encoding="utf-8") as data:
    ACCOUNTS = json.load(data)
for accounts in ACCOUNTS.values():
    for each in accounts:
        each["sent"] = []
SESSIONS = {}  # cookie value -> account (Paran: the login's result)
HANDOVER = {}  # Ezin's one-time SSO token -> account
LOCK = threading.Lock()
COOKIE = {"ezin": "EZSESS", "paran": "PSESS", "megapass": "MSESS", "auction": "ASESS"}
DOMAIN = {"ezin": ".ezin.kr", "paran": ".paran.com", "megapass": ".megapass.net", "auction": ".auction.co.kr"}


class Request:
    def __init__(self, method, host, target, headers, body):
        parts = urlsplit(target)
        self.method, self.host, self.path = method, host, parts.path or "/"
        self.secure = not parts.scheme  # through a proxy, plain http names the whole URL; TLS only the path
        self.query = dict(parse_qsl(parts.query, keep_blank_values=True))
        self.cookies = {k: m.value for k, m in SimpleCookie(headers.get("Cookie", "")).items()}
        self.form, self.pairs = {}, []
        content_type = headers.get("Content-Type", "")
        if content_type.startswith("multipart/form-data"):
            boundary = content_type.split("boundary=")[1].encode()
            for part in body.split(b"--" + boundary)[1:-1]:
                head, _, value = part.partition(b"\r\n\r\n")
                name = head.decode("euc-kr").split('name="')[1].split('"')[0]
                self.form.setdefault(name, value[:-2].decode("euc-kr"))
        else:
            self.pairs = parse_qsl(body.decode("ascii"), keep_blank_values=True, encoding="euc-kr")
            for name, value in self.pairs:
                self.form.setdefault(name, value)  # the first of repeated names; all of them are in pairs


def find(portal, user_id):
    return next((a for a in ACCOUNTS[portal] if a["id"] == user_id), None)


def session(portal, req):
    return SESSIONS.get(req.cookies.get(COOKIE[portal]))


def new_session(portal, value):
    token = secrets.token_hex(8)
    SESSIONS[token] = value
    return ("Set-Cookie", "%s=%s; domain=%s; path=/" % (COOKIE[portal], token, DOMAIN[portal]))


def record(account, sender, recipient, message):
    account["sent"].append({"id": len(account["sent"]) + 1, "time": datetime.now().strftime("%Y-%m-%d %H:%M:%S"),
                            "sender": sender, "recipient": recipient, "message": message, "status": "성공"})


def ezin(req):
    tpf = req.query.get("tpf", "")
    if req.host == "member.whois.co.kr":
        if tpf == "is_sso_login":
            return "<html><body>whois SSO: %s</body></html>" % html.escape(req.query.get("whois_sso_cid", ""))
        if tpf == "login" and req.method == "POST":
            account = find("ezin", req.form.get("whois_sso_id"))
            if req.form.get("whois_sso_cid") != "ezin" or not req.form.get("whois_sso_current_date"):
                return "<script>alert('잘못된 접근입니다.');history.back();</script>"
            if account is None or account["password"] != req.form.get("whois_sso_pwd"):
                return "<script>alert('아이디 또는 비밀번호가 일치하지 않습니다.');history.back();</script>"
            token = secrets.token_hex(8)
            HANDOVER[token] = account
            return "<script>location.replace('http://ezin.kr/?tpf=sso_login&token=%s');</script>" % token
        return None
    if req.path == "/" and tpf == "":
        return ('<html><body><form name=sso method=post action="https://member.whois.co.kr/member/?tpf=login">'
                '<input type="hidden" name="whois_sso_cid" value="ezin">'
                '<input type="hidden" name="whois_sso_ret_url" value="http://ezin.kr/">'
                '<input type="hidden" name="whois_sso_current_date" value="%s">'
                '<input type="text" name="whois_sso_id"><input type="password" name="whois_sso_pwd">'
                '</form></body></html>' % datetime.now().strftime("%Y%m%d%H%M%S"))
    if tpf == "sso_login":
        account = HANDOVER.pop(req.query.get("token"), None)
        if account is None:
            return "<script>alert('로그인 정보가 없습니다.');location.href='/';</script>"
        return 302, [new_session("ezin", account), ("Location", "http://ezin.kr/")], "<html>moved</html>"
    account = session("ezin", req)
    if account is None:
        return "<script>alert('로그인 후 이용하십시오.');location.href='/';</script>"
    contacts = account["contacts"]
    left = account["free"] - len(account["sent"])
    if tpf == "message/sms/send":
        return "<html><b class=blue12>[%s]</b>님 반갑습니다. 오늘 남은 무료 문자 : %d 건</html>" % (account["name"], left)
    if tpf == "manage/index" and req.method == "POST":
        rows = ["<tr><td><input type=checkbox name=list[] value='%d'></td><td>%s</td><td>%s</td></tr>"
                % (i + 1, c[1], c[2]) for i, c in enumerate(contacts) if c[2] == req.form.get("keyword")]
        return "<html><table>%s</table></html>" % ("".join(rows) or "<tr><td>검색 결과가 없습니다.</td></tr>")
    if tpf == "manage/name_register_process" and req.method == "POST":
        phone = "-".join(req.form.get(k, "") for k in ("hp1", "hp2", "hp3"))
        contacts.append(["기본", req.form.get("name_kor", ""), phone, ""])
        return "<script>alert('등록되었습니다.');</script>"
    if tpf == "message/sms/send_process" and req.method == "POST":
        ids = [i for i in req.form.get("address_case", "").split("|") if i]
        if not ids or not all(i.isdigit() and 0 < int(i) <= len(contacts) for i in ids):
            return '<script>alert("받는 사람을 선택하십시오.");history.back();</script>'
        if left < len(ids):
            return '<script>alert("오늘의 무료 문자를 모두 사용하셨습니다.");history.back();</script>'
        for i in ids:
            record(account, req.form.get("sender_hp", ""), contacts[int(i) - 1][2], req.form.get("mail_content", ""))
        return '<script>alert("%d건의 문자가 발송 되었습니다.");location.href="/";</script>' % len(ids)
    if tpf == "message/sms/history":
        rows = ["<tr><td colspan=2 align=center>%s</td><td><b class=blue12>%s</b></td><td><b class=blue12>%s</b></td>"
                "<td style='padding:0 0 0 10;'>%s</td><td align=center>%s</td></tr>"
                % (s["time"], s["sender"], s["recipient"], html.escape(s["message"]), s["status"])
                for s in reversed(account["sent"])]
        return "<html><table>%s</table></html>" % "".join(rows)
    if req.path == "/manage/excel.php":
        return "".join("%s\t%s\t\t\t\t%s\t%s\n" % (c[0], c[1], c[3], c[2])
                       for c in [["그룹", "이름", "휴대폰", "메모"]] + contacts)
    return None


def paran(req):
    if req.host == "main.paran.com" and req.path == "/mainAction.do" and req.method == "POST":
        account = find("paran", req.form.get("wbUserid", "") + "@" + req.form.get("wbDomain", ""))
        ok = account is not None and account["password"] == req.form.get("wbPasswd")
        result = {"account": account if ok else None,
                  "message": "로그인 성공" if ok else "아이디 또는 비밀번호를 다시 확인하세요."}
        return 200, [new_session("paran", result)], \
            "<script>location.href='http://main.paran.com/paran/login_proc.jsp';</script>"
    result = session("paran", req) or {"account": None, "message": "로그인 정보가 없습니다."}
    if req.host == "main.paran.com" and req.path == "/paran/login_proc.jsp":
        return "<script>location.replace('http://mailsms.paran.com/?wbErrstr=%s&wbResult=%s');</script>" % (
            quote(result["message"], encoding="euc-kr"), "Y" if result["account"] else "N")
    account = result["account"]
    if account is None:
        return "<html><script>location.href='http://main.paran.com/';</script></html>"
    left = account["free"] - len(account["sent"])
    if req.host == "mailsms.paran.com" and req.path == "/":
        return "<html><script>var userName = '%s';</script></html>" % account["name"]
    if req.host == "bill.paran.com" and req.path == "/userSmsInfo.jspa":
        return "<html><script>showInfo('smsinfo','%d');</script></html>" % left
    if req.host == "mailsms.paran.com" and req.path == "/send/send.do" and req.method == "POST":
        if not account["confirmed"]:
            return "<html>휴대 전화로 본인 확인을 받지 않았습니다. 본인 확인 후 이용하십시오.</html>"
        if left <= 0:
            return "<script>alert('이번 달 무료 문자를 모두 사용하셨습니다.');</script>"
        record(account, req.form.get("phoneNum", ""), req.form.get("call", ""), req.form.get("msg", ""))
        return "<html>문자를 보냈습니다.</html>"
    if req.host == "mailsms.paran.com" and req.path == "/sendList.do":
        rows = ['<tr><td class="b3"><a href="#" onclick="doSendMsg2(this)">%s</a></td><!--td class="b4">%s</td-->'
                '<td class="b5">%s</td><td class="b6"> %s </td><td><span title="" >%s</span></td></tr>'
                % (html.escape(s["message"]), s["sender"], s["recipient"], s["time"], s["status"])
                for s in reversed(account["sent"])]
        return "<html><table>%s</table></html>" % "".join(rows)
    if req.host == "addr.paran.com" and req.path == "/manage/CsvDownAllPro.do":
        return "".join('"%s","%s","%s"\n' % (c[1], c[3], c[2])
                       for c in [["", "이름", "휴대폰", "메모"]] + account["contacts"])
    return None


def megapass(req):
    # The login form takes the credentials over TLS alone.
    if req.host == "megazone.megapass.net" and req.path == "/common/login_form.html" and req.method == "POST" \
            and req.secure:
        return ("<html><body onload=document.f.submit()>\n"
                "<form name=f method=post action=https://login.megapass.net/auth/loginauth.php>\n"
                "<input type=hidden name=ktloginid value=%s>\n<input type=hidden name=password value='%s'>\n"
                "<input type=hidden name=wbSurl value=%s>\n</body></html>"
                % tuple(html.escape(req.form.get(k, "")) for k in ("ktloginid", "password", "wbSurl")))
    if req.host == "login.megapass.net" and req.path == "/auth/loginauth.php" and req.method == "POST":
        account = find("megapass", req.form.get("ktloginid"))
        if account is None or account["password"] != req.form.get("password"):
            return ("<script>location.replace('http://megazone.megapass.net/common/login_auth.html?rurl="
                    "http%3A%2F%2Fmegazone.megapass.net%2F%3Fmethod%3DmzLogin%26wbResult%3DN%26wbCoop%3Dmegazone');"
                    "</script>")
        return 200, [new_session("megapass", account)], (
            "<html><body onload=document.f.submit()>\n"
            "<form name=f method=post action=http://withkt.ktmobile.co.kr/auth/saidlogin.php>\n"
            "<input type=hidden name=said value=%s>\n<input type=hidden name=wbResult value=Y>\n</body></html>"
            % account["id"])
    if req.host == "withkt.ktmobile.co.kr" and req.path == "/auth/saidlogin.php":
        return "<html>%s</html>" % html.escape(req.form.get("said", ""))
    if req.path == "/common/login_auth.html":
        return "<html><script>location.href='%s';</script></html>" % req.query.get("wbSurl", "/")
    account = session("megapass", req)
    if account is None:
        return "<html><a href=/common/login_form.html>로그인</a></html>"
    used, most = account["used"] + len(account["sent"]), account["free"]
    if req.host == "megazone.megapass.net" and req.path == "/top/index.html":
        bonus = "(+%d)" % account["bonus"] if account["bonus"] else ""
        return ('<html><span class="green b">메가존</span> <span class="green b">%s</span>님 무료 문자 '
                '<b class="use_cnt2">%d</b> / %d%s</td></html>' % (account["name"], used, most, bonus))
    if req.path == "/MegaSms/mobile/sms/sms_main.html" and req.method == "POST":
        if used >= most + account["bonus"]:
            return "<script>alert('무료 건수가 부족합니다.');history.back();</script>"
        for number in [value for name, value in req.pairs if name == "phonenos" and value]:
            record(account, req.form.get("myphone", ""), number, req.form.get("message", ""))
        return "<script>alert('발송되었습니다.');</script>"
    if req.path == "/MegaSms/mobile/sms/send_list.html":
        rows = ['<tr><td class="td2">%d</td><td class="td3">%s</td><td><img src=ok.gif title="%s"></td>'
                "<td><a href=\"javascript:resend('%d', 'SMS', '%s', '%s')\">보기</a>"
                '<input type=hidden value="%s"></td></tr>'
                % (s["id"], s["time"], s["status"], s["id"], s["recipient"], s["sender"], html.escape(s["message"]))
                for s in reversed(account["sent"])]
        return "<html><table>%s</table></html>" % "".join(rows)
    if req.path == "/MegaSms/mobile/sms/address_downloader.html" and req.form.get("param") == "LIST":
        return "".join("%s|%s|%s|%s\r\n" % tuple(c) for c in [["그룹", "이름", "휴대폰", "메모"]] + account["contacts"])
    return None


def auction(req):
    if req.host == "memberssl.auction.co.kr" and req.path == "/authenticate/login.aspx" and req.method == "POST":
        account = find("auction", req.form.get("id"))
        if account is None or account["password"] != req.form.get("password"):
            return ("<script>location.replace('http://www.auction.co.kr/login/default.asp?return_value=%s"
                    "&url=http%%3A%%2F%%2Fwww.auction.co.kr%%2F');</script>" % ("-1" if account is None else "-2"))
        return 200, [new_session("auction", account)], \
            "<script>location.replace('http://www.auction.co.kr/');</script>"
    account = session("auction", req)
    if account is None:
        return "<html><a href='https://memberssl.auction.co.kr/authenticate/login.aspx'>로그인</a></html>"
    if req.host == "memberssl.auction.co.kr" and req.path == "/Membership/MyInfo/MyInfo.aspx":
        return '<html><td><span class="name"> %s </span>님의 정보</td></html>' % account["name"]
    if req.host != "sms.auction.co.kr":
        return None
    if req.path == "/":
        return ("<html><td>옥션포인트: <b>{:,}point</b></td><td>이번 달 발송: <b>{}건</b></td></html>"
                .format(account["points"], len(account["sent"])))
    if req.path == "/sms_01_ok.asp" and req.method == "POST":
        if account["points"] < 25:
            return "<html>포인트가 부족하여 에러가 발생 했습니다.</html>"
        account["points"] -= 25
        record(account, req.form.get("snd_phn_id", ""), req.form.get("send_hand_telno", ""), req.form.get("content", ""))
        return "<script>alert('발송되었습니다.');location.href='sms_01.asp';</script>"
    if req.path == "/sms_06.asp" and req.method == "POST":
        f = req.form
        start, end = f["s_year"] + f["s_mon"] + f["s_day"], f["e_year"] + f["e_mon"] + f["e_day"]
        rows = ['<tr style="border-bottom:#E1E1E1 1px solid"> <td align="center">%s</td>'
                '<td><span class="text_gray">%s</span></td><td style="border-bottom:#E1E1E1 1px solid">%s</td>'
                '<td style="border-bottom:#E1E1E1 1px solid">%s</td></tr>'
                % (s["time"].replace(" ", "&nbsp;"), html.escape(s["message"]), s["recipient"], s["status"])
                for s in reversed(account["sent"]) if start <= s["time"][:10].replace("-", "") <= end]
        return "<html><table>%s</table></html>" % "".join(rows)
    if req.path == "/addr_xls.asp":
        return "<table>%s</table>" % "".join(
            '<tr bgcolor="#FFFFFF"><td align="center">%s</td><td align="center">%s</td>'
            '<td align="center">%s</td><td align="center">%s</td></tr>' % (c[1], c[2], c[3] or "&nbsp;", c[0])
            for c in account["contacts"])
    return None


SITES = {"ezin.kr": ezin, "member.whois.co.kr": ezin, "main.paran.com": paran, "mailsms.paran.com": paran,
         "bill.paran.com": paran, "addr.paran.com": paran, "megazone.megapass.net": megapass,
         "login.megapass.net": megapass, "withkt.ktmobile.co.kr": megapass, "mzsms.megapass.net": megapass,
         "memberssl.auction.co.kr": auction, "sms.auction.co.kr": auction}


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    tls_host = None

    def do_CONNECT(self):
        host = self.path.split(":")[0]
        if host not in SITES:
            self.send_error(502)
            return
        self.send_response(200, "Connection established")
        self.end_headers()
        self.wfile.flush()
        self.connection = self.server.tls.wrap_socket(self.connection, server_side=True)
        self.rfile = self.connection.makefile("rb")
        self.wfile = self.connection.makefile("wb")
        self.tls_host = host

    def answer(self):
        host = self.tls_host or urlsplit(self.path).hostname
        body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        site = SITES.get(host)
        with LOCK:
            result = site and site(Request(self.command, host, self.path, self.headers, body))
        if result is None:
            status, headers, text = 404, [], "<html>찾을 수 없는 페이지입니다.</html>"
        elif isinstance(result, str):
            status, headers, text = 200, [], result
        else:
            status, headers, text = result
        data = text.encode("euc-kr")
        self.send_response(status)
        for name, value in headers + [("Content-Type", "text/html; charset=euc-kr"), ("Content-Length", len(data))]:
            self.send_header(name, value)
        self.end_headers()
        self.wfile.write(data)
        self.wfile.flush()

    do_GET = do_POST = answer


if __name__ == "__main__":
    server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler)
    server.tls = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    server.tls.load_cert_chain(sys.argv[2], sys.argv[3])
    server.serve_forever()
