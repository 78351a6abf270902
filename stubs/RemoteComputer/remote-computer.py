#!/usr/bin/python3
"""Stand-in for one remote Windows computer on the network the server scans and pushes the client software to. It
answers at one address of the loopback range (127.0.0.0/8) what the server asks of a Windows computer:

  UDP 137  NetBIOS node status (NBSTAT): its name, its domain or workgroup (a group name) and its MAC address
           (--more-names N: that many more names of its own, as of its services).
  TCP 445  the admin share session of "net use" (net.exe here): LOGON with its administrator account, given as
           IP\\user, NAME\\user, DOMAIN\\user, user@DOMAIN or user; LOGOFF.
  TCP 135  RPC: the service control manager ("SCM": QUERY, CREATE, START, STOP, DELETE a service; with the account,
           or without one while the server holds an admin share session) and WMI ("WMI": CONNECT, CREATE a process,
           RUNNING (is a process of that image name running), IDENTITY (name, domain, MAC)).
  Requests are one line of tab-separated URL-escaped fields; the answer is one such line: a Win32 error code (0: done),
  then its fields or message.

Its C: drive, seen by the server as the admin share \\\\IP\\C$, is the server's working folder (--share): Mono names
the server's \\\\IP\\C$\\x as one file "\\\\IP\\C$\\x" there, so the Windows path C:\\x here is that file. A LOGOFF
removes the files of a folder the server has deleted. The programs it runs are the stand-ins of the product's tools
(stubs/RemoteComputer/Tools, Python scripts), started with this computer's facts in their environment: SC_AGENT (the
installed client software: key=value lines in STATE/agent.txt; --agent VERSION puts an older one, registered to
another server, there at the start), SC_SERVER (the address of the server holding the session), SC_WORK_SECONDS (how
long the tools work here), COMPUTERNAME and USERDOMAIN.

Usage: remote-computer.py --ip 127.0.19.11 --name PC-ONE --domain WORKGROUP --mac 02-00-13-00-00-11
           --user Administrator --password 'Pass#1' --share SERVER_FOLDER --state STATE_FOLDER
           [--agent VERSION] [--work-seconds N] [--more-names N]
Runs until killed (SIGTERM); the programs it started end with it.
"""
import argparse, atexit, os, re, signal, socket, socketserver, subprocess, sys, threading, uuid
from urllib.parse import quote, unquote

parser = argparse.ArgumentParser()
for option in ("ip", "name", "domain", "mac", "user", "password", "share", "state"):
    parser.add_argument("--" + option, required=True)
parser.add_argument("--agent")
parser.add_argument("--work-seconds", default="0")
parser.add_argument("--more-names", type=int, default=0)
A = parser.parse_args()
PREFIX = "\\\\%s\\C$\\" % A.ip
AGENT = os.path.join(A.state, "agent.txt")
LOCK = threading.Lock()
SESSIONS = set()
SERVICES = {}
PROCESSES = []

os.makedirs(A.state, exist_ok=True)
if A.agent and not os.path.exists(AGENT):
    with open(AGENT, "w") as f:
        f.write("ManagedClientVersion=%s\nSolsalixVersion=%s\nMbaeVersion=%s\nServerAddress=old-server.example.com\n"
                "ServerPort=18080\nClientID=%s\n" % (A.agent, A.agent, A.agent, uuid.uuid4()))


def nbstat_answer(query):
    """RFC 1002 node status response: header, the question's name, 18 bytes per name, then the MAC and statistics."""
    names = [(A.name, 0x00, 0x0400), (A.domain, 0x00, 0x8400), (A.name, 0x20, 0x0400), (A.domain, 0x1E, 0x8400)]
    names += [(A.name, 0x01 + i, 0x0400) for i in range(A.more_names)]
    data = bytes([len(names)]) + b"".join(n.upper()[:15].ljust(15).encode("ascii") + bytes([suffix]) + flags.to_bytes(2, "big")
                                          for n, suffix, flags in names)
    data += bytes.fromhex(A.mac.replace("-", "")) + bytes(40)
    return (query[:2] + b"\x84\x00\x00\x00\x00\x01\x00\x00\x00\x00" + query[12:46] + b"\x00\x21\x00\x01\x00\x00\x00\x00"
            + len(data).to_bytes(2, "big") + data)


def netbios():
    sock = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
    sock.bind((A.ip, 137))
    while True:
        query, sender = sock.recvfrom(512)
        if len(query) >= 50 and query[46:48] == b"\x00\x21":
            sock.sendto(nbstat_answer(query), sender)


def account_ok(account, password):
    user, domain = account, ""
    if "\\" in account:
        domain, user = account.split("\\", 1)
    elif "@" in account:
        user, domain = account.rsplit("@", 1)
    domains = ("", ".", A.ip, A.name.lower(), A.domain.lower(), A.domain.split(".")[0].lower())
    return user.lower() == A.user.lower() and domain.lower() in domains and password == A.password


def run(command_line, peer):
    """Starts a program of this computer's drive (C:\\...); None when there is none."""
    program = command_line.strip()
    program = program[1:program.index('"', 1)] if program.startswith('"') else program.split(" ")[0]
    program = re.sub(r"[\\/]+", r"\\", program)  # as Windows reads "C:\/x/y.exe" (Mono's Path.Combine)
    path = os.path.join(A.share, PREFIX + program[3:]) if program[:3].upper() == "C:\\" else ""
    if not os.path.isfile(path):
        return None
    env = dict(os.environ, COMPUTERNAME=A.name, USERDOMAIN=A.domain, SC_AGENT=AGENT, SC_SERVER=peer,
               SC_WORK_SECONDS=A.work_seconds)
    process = subprocess.Popen([sys.executable, path], cwd=A.state, env=env, stdin=subprocess.DEVNULL,
                               stdout=subprocess.DEVNULL, stderr=subprocess.DEVNULL)
    PROCESSES.append((program.rsplit("\\", 1)[-1].lower(), path, process))
    return process


def purge():
    """Removes the files of the folders the server has deleted (on Windows they went with the folder)."""
    running = [path for _, path, process in PROCESSES if process.poll() is None]
    for entry in os.listdir(A.share):
        rest = entry[len(PREFIX):]
        if entry.startswith(PREFIX) and "\\" in rest:
            folder = PREFIX + rest.split("\\")[0]
            if not os.path.isdir(os.path.join(A.share, folder)) and not any(p.startswith(os.path.join(A.share, folder)) for p in running):
                os.remove(os.path.join(A.share, entry))


def service_running(service):
    return service["process"] is not None and service["process"].poll() is None


def scm(action, name, args, peer):
    service = SERVICES.get(name.lower())
    if action == "CREATE":
        if service:
            return [1073, "The specified service already exists."]
        SERVICES[name.lower()] = {"binary": args[0], "display": args[1] if len(args) > 1 else name, "process": None}
        return [0]
    if not service:
        return [1060, "The specified service does not exist as an installed service."]
    if action == "QUERY":
        return [0, "RUNNING" if service_running(service) else "STOPPED"]
    if action == "START":
        if service_running(service):
            return [1056, "An instance of the service is already running."]
        service["process"] = run(service["binary"], peer)
        return [0] if service["process"] else [2, "The system cannot find the file specified."]
    if action in ("STOP", "DELETE"):
        if action == "STOP" and not service_running(service):
            return [1062, "The service has not been started."]
        if service_running(service):
            service["process"].terminate()
            service["process"].wait()
        if action == "DELETE":
            del SERVICES[name.lower()]
        return [0]
    return [1, "Incorrect function."]


def wmi(action, args, peer):
    if action == "CONNECT":
        return [0]
    if action == "CREATE":
        process = run(args[0], peer)
        return [0, process.pid] if process else [9, "Path not found."]
    if action == "RUNNING":
        return [0, "1" if any(image == args[0].lower() and p.poll() is None for image, _, p in PROCESSES) else "0"]
    if action == "IDENTITY":
        return [0, A.name, A.domain, A.mac]
    return [1, "Incorrect function."]


def dispatch(port, fields, peer):
    if port == 445 and fields[0] == "LOGON":
        if not account_ok(fields[1], fields[2]):
            return [1326, "The user name or password is incorrect."]
        SESSIONS.add(peer)
        return [0]
    if port == 445 and fields[0] == "LOGOFF":
        if peer not in SESSIONS:
            return [2250, "The network connection could not be found."]
        SESSIONS.discard(peer)
        purge()
        return [0]
    if port == 135 and fields[0] in ("SCM", "WMI"):
        allowed = account_ok(fields[1], fields[2]) if fields[1] or fields[0] == "WMI" else peer in SESSIONS
        if not allowed:
            return [5, "Access is denied."]
        return scm(fields[3], fields[4], fields[5:], peer) if fields[0] == "SCM" else wmi(fields[3], fields[4:], peer)
    return [1, "Incorrect function."]


class Handler(socketserver.StreamRequestHandler):
    def handle(self):
        fields = [unquote(f) for f in self.rfile.readline().decode("utf-8").rstrip("\r\n").split("\t")]
        with LOCK:
            try:
                answer = dispatch(self.server.server_address[1], fields, self.client_address[0])
            except (IndexError, OSError) as ex:
                answer = [87, "The parameter is incorrect. %s" % ex]
        self.wfile.write(("\t".join(quote(str(a), safe="") for a in answer) + "\n").encode("utf-8"))


class Server(socketserver.ThreadingTCPServer):
    allow_reuse_address = True
    daemon_threads = True


def stop(*_):
    for _, _, process in PROCESSES:
        if process.poll() is None:
            process.terminate()


atexit.register(stop)
signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
servers = [Server((A.ip, port), Handler) for port in (135, 445)]
for server in servers:
    threading.Thread(target=server.serve_forever, daemon=True).start()
print("Remote computer %s (%s, %s, %s) is up at %s." % (A.name, A.domain, A.mac, A.user, A.ip), flush=True)
netbios()
