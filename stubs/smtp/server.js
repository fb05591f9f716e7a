// Mail server stand-in for SysVar.SendMailForAliy, whose real SMTP host can't be reached here.
// Speaks STARTTLS with a self-signed certificate for localhost, accepts any login, and writes
// each message it receives to the mail/ folder beside it as a .eml file.
// Start it with ./start.sh, which makes the certificate and has Mono trust it.
const fs = require("fs");
const path = require("path");
const { SMTPServer } = require("smtp-server");

const port = Number(process.argv[2] || 80);
const mailDir = path.join(__dirname, "mail");
fs.mkdirSync(mailDir, { recursive: true });

const server = new SMTPServer({
  key: fs.readFileSync(path.join(__dirname, "key.pem")),
  cert: fs.readFileSync(path.join(__dirname, "cert.pem")),
  // Mono's TLS offers old signature algorithms and versions.
  ciphers: "DEFAULT:@SECLEVEL=0",
  minVersion: "TLSv1",
  authOptional: false,
  allowInsecureAuth: false,
  onAuth(auth, session, callback) {
    callback(null, { user: auth.username });
  },
  onData(stream, session, callback) {
    const chunks = [];
    stream.on("data", (chunk) => chunks.push(chunk));
    stream.on("end", () => {
      const file = path.join(mailDir, `${Date.now()}-${session.id}.eml`);
      fs.writeFileSync(file, Buffer.concat(chunks));
      console.log(`mail from ${session.envelope.mailFrom.address} to ${session.envelope.rcptTo.map((r) => r.address).join(", ")} -> ${file}`);
      callback();
    });
  },
});
server.on("error", (err) => console.error(err.message));
server.listen(port, "127.0.0.1", () => console.log(`smtp stand-in on 127.0.0.1:${port}, mail in ${mailDir}`));
