# SMTP peer for tries and tests (stands in for the mail server): accepts every message on 127.0.0.1
# and writes it, as received, to <folder>/<n>.eml. Usage: smtp_peer.py PORT FOLDER
import asyncore, os, smtpd, sys, itertools

class SavingServer(smtpd.SMTPServer):
    counter = itertools.count(1)

    def process_message(self, peer, mailfrom, rcpttos, data, **kwargs):
        name = os.path.join(sys.argv[2], "%d.eml" % next(self.counter))
        with open(name + ".tmp", "wb") as f:
            f.write(("X-Rcpt-To: %s\r\n" % ",".join(rcpttos)).encode() + data)
        os.rename(name + ".tmp", name)

os.makedirs(sys.argv[2], exist_ok=True)
SavingServer(("127.0.0.1", int(sys.argv[1])), None, decode_data=False)
asyncore.loop()
