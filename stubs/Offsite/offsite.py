#!/usr/bin/python3
"""Offsite collector stand-in: a remote CardioLog event collector that keeps URL groups and usage events (in an
SQLite file) and answers the calls the console's URL-mapping pages and the OffsiteAgent handler make, on any path of
http://127.0.0.1:<port>/ (GET or POST, parameters in the query or a form body):
  (no requestType)       stores the other parameters (et, t, u, RI, AlterEvent, X, Y, username, session, browser, ip,
                         P3, ...) as one event                                          -> <status id="N">success</status>
  requestType=count      the number of events and the lowest id          -> <offsite><count>N</count><min>M</min></offsite>
  requestType=retrieve   &from=&to=: the events with from <= id < to     -> <offsite><event><EventLogId>..</EventLogId>
                         <et>..</et>...</event>...</offsite>, values HTML-encoded twice (the agent HTML-decodes the body)
  requestType=received   &from=&to=: deletes the events with from <= id <= to                -> <status>success</status>
  requestType=urlgroups_all                       -> <urlgroups count="N"><urlgroup><pattern/><action/><allowContinue/>
                                                     <order/><default/></urlgroup>...</urlgroups> (flags 0/1, by order)
  requestType=urlgroups_get&pattern=              -> <urlgroup>...</urlgroup>
  requestType=urlgroups_new|urlgroups_update&pattern=&action=&allowContinue=true|false&order=&default=true|false
  requestType=urlgroups_delete&pattern=           -> <status>success</status>
Errors answer <log><status>message</status></log>.
Usage: offsite.py <port> <data file>"""
import sqlite3
import sys
import threading
from http.server import ThreadingHTTPServer, BaseHTTPRequestHandler
from urllib.parse import urlsplit, parse_qsl
from xml.sax.saxutils import escape

LOCK = threading.Lock()
DB = sqlite3.connect(sys.argv[2], check_same_thread=False, isolation_level=None)
DB.execute("CREATE TABLE IF NOT EXISTS urlgroups (pattern TEXT PRIMARY KEY, action TEXT, allowContinue INT, [order] INT, [default] INT)")
DB.execute("CREATE TABLE IF NOT EXISTS events (id INT, name TEXT, value TEXT, seq INT)")
DB.execute("CREATE TABLE IF NOT EXISTS ids (id INTEGER PRIMARY KEY AUTOINCREMENT)")


def flag(value):
	return 1 if str(value).lower() in ('1', 'true') else 0


def group_xml(row):
	return '<urlgroup><pattern>%s</pattern><action>%s</action><allowContinue>%d</allowContinue><order>%d</order>' \
		'<default>%d</default></urlgroup>' % (escape(row[0]), escape(row[1] or ''), row[2], row[3], row[4])


def answer(q):
	kind = q.get('requestType', '')
	if kind == '':
		event_id = DB.execute("INSERT INTO ids DEFAULT VALUES").lastrowid
		DB.executemany("INSERT INTO events (id, name, value, seq) VALUES (?, ?, ?, ?)",
			[(event_id, n, v, seq) for seq, (n, v) in enumerate(i for i in q.items() if i[0] != 'requestType')])
		return '<status id="%d">success</status>' % event_id
	if kind == 'count':
		count, low = DB.execute("SELECT count(DISTINCT id), min(id) FROM events").fetchone()
		return '<offsite><count>%d</count><min>%d</min></offsite>' % (count, low or 0)
	if kind == 'retrieve':
		rows = DB.execute("SELECT id, name, value FROM events WHERE id >= ? AND id < ? ORDER BY id, seq",
			(int(q['from']), int(q['to']))).fetchall()
		body, last = '', None
		for event_id, name, value in rows:
			if event_id != last:
				body += ('</event>' if last is not None else '') + '<event><EventLogId>%d</EventLogId>' % event_id
				last = event_id
			body += '<%s>%s</%s>' % (name, escape(escape(value)), name)
		return '<offsite>' + body + ('</event>' if last is not None else '') + '</offsite>'
	if kind == 'received':
		DB.execute("DELETE FROM events WHERE id >= ? AND id <= ?", (int(q['from']), int(q['to'])))
		return '<status>success</status>'
	if kind == 'urlgroups_all':
		rows = DB.execute("SELECT * FROM urlgroups ORDER BY [order], pattern").fetchall()
		return '<urlgroups count="%d">%s</urlgroups>' % (len(rows), ''.join(group_xml(r) for r in rows))
	pattern = q.get('pattern', '')
	row = DB.execute("SELECT * FROM urlgroups WHERE pattern = ?", (pattern,)).fetchone()
	if kind == 'urlgroups_get':
		return group_xml(row) if row else error('Url group ' + pattern + ' does not exist')
	if kind == 'urlgroups_delete':
		if not row:
			return error('Url group ' + pattern + ' does not exist')
		DB.execute("DELETE FROM urlgroups WHERE pattern = ?", (pattern,))
		return '<status>success</status>'
	if kind in ('urlgroups_new', 'urlgroups_update'):
		if kind == 'urlgroups_new' and row:
			return error('Url group ' + pattern + ' already exists')
		if kind == 'urlgroups_update' and not row:
			return error('Url group ' + pattern + ' does not exist')
		DB.execute("INSERT OR REPLACE INTO urlgroups VALUES (?, ?, ?, ?, ?)", (pattern, q.get('action', ''),
			flag(q.get('allowContinue')), int(q.get('order') or 0), flag(q.get('default'))))
		return '<status>success</status>'
	return error('Unknown request type ' + kind)


def error(message):
	return '<log><status>%s</status></log>' % escape(message)


class Handler(BaseHTTPRequestHandler):
	# as the collector's web server: the connection kept for the next request, each answer's headers and body sent together
	protocol_version = 'HTTP/1.1'
	wbufsize = -1

	def handle_request(self, body):
		q = dict(parse_qsl(urlsplit(self.path).query, keep_blank_values=True))
		q.update(parse_qsl(body, keep_blank_values=True))
		try:
			with LOCK:
				reply = answer(q)
		except Exception as ex:
			reply = error(str(ex))
		data = ('<?xml version="1.0" encoding="utf-8"?>' + reply).encode('utf-8')
		self.send_response(200)
		self.send_header('Content-Type', 'text/xml; charset=utf-8')
		self.send_header('Content-Length', str(len(data)))
		self.end_headers()
		self.wfile.write(data)

	def do_GET(self):
		self.handle_request('')

	def do_POST(self):
		self.handle_request(self.rfile.read(int(self.headers.get('Content-Length') or 0)).decode('utf-8'))

	def log_message(self, fmt, *args):
		sys.stderr.write('%s\n' % (fmt % args))


ThreadingHTTPServer(('127.0.0.1', int(sys.argv[1])), Handler).serve_forever()
