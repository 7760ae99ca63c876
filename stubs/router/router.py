#!/usr/bin/python3
# A plain stand-in for a MikroTik RouterOS 7 router, not a RouterOS: an SSH and SFTP server that
# answers only the commands the program sends, from a small state of its own.
# Usage: router.py PORT FOLDER PASSWORD [MODE]. Listens on 127.0.0.1:PORT, accepts user admin with
# PASSWORD, serves FOLDER/files over SFTP and appends every command to FOLDER/commands.log.
import asyncio, base64, datetime, os, re, secrets, shutil, sys
import asyncssh
from cryptography import x509
from cryptography.hazmat.primitives import hashes, serialization
from cryptography.hazmat.primitives.asymmetric import ec, ed25519
from cryptography.x509.oid import NameOID

port, folder, password = int(sys.argv[1]), sys.argv[2], sys.argv[3]
files = os.path.join(folder, "files")
os.makedirs(files, exist_ok=True)
state = {"password": password, "mode": sys.argv[4] if len(sys.argv) > 4 else "advanced",
         "key": base64.b64encode(secrets.token_bytes(32)).decode(),
         "software_id": secrets.token_hex(2).upper() + "-" + secrets.token_hex(2).upper()}
# A router keeps one SSH host key, so every start of this stand-in uses the same one.
HOST_KEY = asyncssh.import_private_key(ed25519.Ed25519PrivateKey.from_private_bytes(bytes(range(32))).private_bytes(
    serialization.Encoding.PEM, serialization.PrivateFormat.OpenSSH, serialization.NoEncryption()))
CHECKED = re.compile(r'^\{ :local mwCommand \[:parse "(.*)"\]; \$mwCommand; :put "(MW_OK_[0-9a-f]+)"; \}$', re.S)
PORTS = ["ether1", "ether2", "ether3", "ether4", "ether5"]
# Answers that never change.
FIXED = {
    ":put [/system identity get name]": "MikroTik",
    ":put [/system resource get version]": "7.16.2 (stable)",
    ":put [/system resource get architecture-name]": "arm64",
    ":put [/system resource get board-name]": "hAP ax3",
    "/system resource print": "uptime: 1h2m3s\nversion: 7.16.2 (stable)\narchitecture-name: arm64\nboard-name: hAP ax3\nplatform: MikroTik",
    "/system package print terse without-paging": " 0  name=routeros version=7.16.2\n 1  name=wifi-qcom version=7.16.2",
}


class Fail(Exception):
    pass


def unquote(text):
    # The reverse of RouterScripts.Quote.
    return re.sub(r'\\(.)', lambda m: {"r": "\r", "n": "\n"}.get(m.group(1), m.group(1)), text, flags=re.S)


def certificate():
    key = ec.generate_private_key(ec.SECP256R1())
    name = x509.Name([x509.NameAttribute(NameOID.COMMON_NAME, "zalbevia-rest")])
    now = datetime.datetime.now(datetime.timezone.utc)
    cert = (x509.CertificateBuilder().subject_name(name).issuer_name(name).public_key(key.public_key())
            .serial_number(x509.random_serial_number()).not_valid_before(now)
            .not_valid_after(now + datetime.timedelta(days=3650)).sign(key, hashes.SHA256()))
    return cert.public_bytes(serialization.Encoding.PEM).decode()


def remove_files(pattern):
    # The Remove Skins loop: removes every file or folder whose path matches the pattern.
    for root, dirs, names in os.walk(files, topdown=False):
        for name in names + dirs:
            path = os.path.join(root, name)
            if re.search(pattern, os.path.relpath(path, files)) and os.path.lexists(path):
                shutil.rmtree(path) if os.path.isdir(path) else os.remove(path)


def answer(script):
    advanced = state["mode"] == "advanced"
    allowed = "yes" if advanced else "no"
    if script in FIXED:
        return FIXED[script]
    if script == ":put [/system license get software-id]":
        return state["software_id"]
    if script == ":put [/system clock get date]":
        return datetime.date.today().isoformat()
    if script == ":put [/system device-mode get mode]":
        return state["mode"]
    if script == "/system device-mode print":
        return f"mode: {state['mode']}\nhotspot: {allowed}\nscheduler: {allowed}\nfetch: {allowed}"
    if script == "/system device-mode update mode=advanced":
        state["mode"] = "advanced"
        return ""
    if script.startswith(":foreach i in=[/interface ethernet find]"):
        return "\n".join(PORTS)
    if script.startswith(":local mwHost "):
        return "bridge"
    if (match := re.fullmatch(r':put \[:len \[/interface bridge find where name="(.*)"\]\]', script)):
        return "1" if match.group(1) == "bridge" else "0"
    if script.startswith(":foreach i in=[/interface wifi find]"):
        return "wifi1"
    if "/interface wireless" in script:
        raise Fail("bad command name wireless (line 1 column 23)")
    if "/tool fetch" in script:
        if not advanced:
            raise Fail("failure: not allowed by device-mode")
        return "finished"
    if "private-key=" in script:
        state["key"] = base64.b64encode(secrets.token_bytes(32)).decode()
    if script.startswith(":put [/interface wireguard get") and script.endswith("public-key]"):
        return state["key"]
    if script.startswith("/certificate export-certificate"):
        name = unquote(re.search(r'file-name="((?:[^"\\]|\\.)*)"', script).group(1))
        with open(os.path.join(files, name + ".crt"), "w") as file:
            file.write(certificate())
        return ""
    if (match := re.match(r'/user set \[find where name="admin"\] password="((?:[^"\\]|\\.)*)"', script)):
        state["password"] = unquote(match.group(1))
        return ""
    if script.startswith(":foreach f in=[/file find]"):
        remove_files(unquote(re.search(r'~ "((?:[^"\\]|\\.)*)"', script).group(1)))
    return ""


def handle(process):
    command = process.command or ""
    with open(os.path.join(folder, "commands.log"), "a") as log:
        log.write(command + "\n")
    checked = CHECKED.match(command)
    try:
        output = answer(unquote(checked.group(1)) if checked else command)
        if checked:
            output = (output + "\n" if output else "") + checked.group(2)
    except Fail as error:
        output = str(error)
    process.stdout.write(output + "\n" if output else "")
    process.exit(0)


class Server(asyncssh.SSHServer):
    def begin_auth(self, username):
        return True

    def password_auth_supported(self):
        return True

    def validate_password(self, username, value):
        return username == "admin" and value == state["password"]


async def main():
    await asyncssh.create_server(Server, "127.0.0.1", port, server_host_keys=[HOST_KEY],
                                 process_factory=handle, sftp_factory=lambda chan: asyncssh.SFTPServer(chan, chroot=files.encode()))
    print("ready", flush=True)
    await asyncio.Future()


asyncio.run(main())
