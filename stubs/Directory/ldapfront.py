#!/usr/bin/python3
"""Active Directory stand-in, the front of slapd: answers LDAP on 127.0.0.1:<port> and passes every message on to
slapd's socket, except that a simple bind named the Active Directory way (DOMAIN\\sAMAccountName, or the
sAMAccountName alone), which slapd refuses as an invalid DN, is sent on with the DN of that account from the LDIF.
Usage: ldapfront.py <port> <slapd unix socket> <ldif>"""
import asyncio
import sys


def read_len(buf, i):
	b = buf[i]
	if b < 0x80:
		return b, i + 1
	n = b & 0x7f
	return int.from_bytes(buf[i + 1:i + 1 + n], 'big'), i + 1 + n


def tlv(tag, value):
	n = len(value)
	if n < 0x80:
		return bytes([tag, n]) + value
	b = n.to_bytes((n.bit_length() + 7) // 8, 'big')
	return bytes([tag, 0x80 | len(b)]) + b + value


def load_names(ldif):
	"""DOMAIN\\sam and sam alone (lower case) -> DN of each account in the LDIF."""
	entries, netbios = [], ''
	for block in open(ldif, encoding='utf-8').read().split('\n\n'):
		attrs = {}
		for line in block.splitlines():
			if ': ' in line and not line.startswith('#'):
				key, value = line.split(': ', 1)
				attrs.setdefault(key.lower(), value)
		netbios = attrs.get('netbiosname', netbios)
		if 'samaccountname' in attrs:
			entries.append((attrs['samaccountname'], attrs['dn']))
	names = {sam.lower(): dn for sam, dn in entries}
	names.update({(netbios + '\\' + sam).lower(): dn for sam, dn in entries})
	return names


def rewrite(msg, names):
	"""The LDAPMessage with a BindRequest's name replaced by the account's DN; any other message unchanged."""
	_, i = read_len(msg, 1)
	body = msg[i:]
	n, j = read_len(body, 1)
	j += n
	if body[j] != 0x60:
		return msg
	n, k = read_len(body, j + 1)
	op, rest = body[k:k + n], body[k + n:]
	n, v = read_len(op, 1)
	v += n
	n, s = read_len(op, v + 1)
	dn = names.get(op[s:s + n].decode('utf-8', 'replace').lower())
	if dn is None:
		return msg
	return tlv(0x30, body[:j] + tlv(0x60, op[:v] + tlv(0x04, dn.encode()) + op[s + n:]) + rest)


async def read_msg(reader):
	head = await reader.readexactly(2)
	if head[1] < 0x80:
		return head + await reader.readexactly(head[1])
	size = await reader.readexactly(head[1] & 0x7f)
	return head + size + await reader.readexactly(int.from_bytes(size, 'big'))


async def main(port, socket, ldif):
	names = load_names(ldif)

	async def serve(client_reader, client_writer):
		server_reader, server_writer = await asyncio.open_unix_connection(socket)

		async def up():
			try:
				while True:
					server_writer.write(rewrite(await read_msg(client_reader), names))
					await server_writer.drain()
			except (asyncio.IncompleteReadError, ConnectionError):
				pass
			finally:
				server_writer.close()
				client_writer.close()

		# When slapd ends the connection (after an unbind) the client's side is left for the client to close: Mono's LDAP
		# client (Novell) closes its stream after sending the unbind and would die of an ObjectDisposedException if its
		# reader thread met the end of the stream first.
		async def down():
			try:
				while data := await server_reader.read(65536):
					client_writer.write(data)
					await client_writer.drain()
			except ConnectionError:
				pass

		await asyncio.gather(up(), down())

	server = await asyncio.start_server(serve, '127.0.0.1', port)
	async with server:
		await server.serve_forever()


if __name__ == '__main__':
	asyncio.run(main(int(sys.argv[1]), sys.argv[2], sys.argv[3]))
