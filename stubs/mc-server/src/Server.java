// Stands in for the Minecraft Java server program (server.jar 1.21.1), as ModLaunch starts it:
// `java -Xmx<N>M -jar server.jar nogui` in a server folder. Like the real one it will not run before eula=true is in
// ./eula.txt (it writes the file and exits 0), reads ./server.properties (writing a default one when missing) for
// server-port, server-ip, max-players and motd, logs in the real style, answers the Server List Ping on its port
// (status and ping; a login is turned away) and takes the console commands list, say, help and stop on stdin.
// No world, no players. Build it with build.sh.
import java.io.*;
import java.net.*;
import java.nio.charset.StandardCharsets;
import java.nio.file.*;
import java.time.LocalTime;
import java.time.format.DateTimeFormatter;
import java.util.Locale;
import java.util.Properties;

public class Server {
    static final String VERSION = "1.21.1";
    static final int PROTOCOL = 767;
    static final DateTimeFormatter CLOCK = DateTimeFormatter.ofPattern("HH:mm:ss");

    static int maxPlayers = 20;
    static String motd = "A Minecraft Server";

    public static void main(String[] args) throws Exception {
        long started = System.nanoTime();
        if (!eulaAgreed()) {
            log("INFO", "You need to agree to the EULA in order to run the server. Go to eula.txt for more info.");
            System.exit(0);
        }
        log("INFO", "Starting minecraft server version " + VERSION);
        log("INFO", "Loading properties");
        Properties props = properties();
        int port = number(props.getProperty("server-port"), 25565);
        maxPlayers = number(props.getProperty("max-players"), 20);
        motd = props.getProperty("motd", "A Minecraft Server");
        String ip = props.getProperty("server-ip", "").trim();
        log("INFO", "Default game type: SURVIVAL");
        log("INFO", "Generating keypair");
        log("INFO", "Starting Minecraft server on " + (ip.isEmpty() ? "*" : ip) + ":" + port);

        ServerSocket listener;
        try {
            listener = new ServerSocket();
            listener.setReuseAddress(true);
            listener.bind(ip.isEmpty() ? new InetSocketAddress(port) : new InetSocketAddress(ip, port));
        } catch (IOException e) {
            log("WARN", "**** FAILED TO BIND TO PORT!");
            log("WARN", "The exception was: " + e);
            log("WARN", "Perhaps a server is already running on that port?");
            System.exit(1);
            return;
        }
        Thread accept = new Thread(() -> serve(listener), "Server Listener");
        accept.setDaemon(true);
        accept.start();

        log("INFO", "Preparing level \"world\"");
        log("INFO", "Preparing start region for dimension minecraft:overworld");
        log("INFO", String.format(Locale.ROOT, "Done (%.3fs)! For help, type \"help\"", (System.nanoTime() - started) / 1e9));

        BufferedReader in = new BufferedReader(new InputStreamReader(System.in, StandardCharsets.UTF_8));
        String line;
        while ((line = in.readLine()) != null) {
            String command = line.trim();
            if (command.startsWith("/")) command = command.substring(1);
            if (command.isEmpty()) continue;
            if (command.equals("stop")) {
                log("INFO", "Stopping the server");
                log("INFO", "Stopping server");
                log("INFO", "Saving players");
                log("INFO", "Saving worlds");
                listener.close();
                System.exit(0);
            } else if (command.equals("list")) {
                log("INFO", "There are 0 of a max of " + maxPlayers + " players online: ");
            } else if (command.startsWith("say ") && !command.substring(4).isBlank()) {
                log("INFO", "[Server] " + command.substring(4));
            } else if (command.equals("help")) {
                log("INFO", "/help");
                log("INFO", "/list");
                log("INFO", "/say <message>");
                log("INFO", "/stop");
            } else {
                log("INFO", "Unknown or incomplete command, see below for error");
                log("INFO", command + "<--[HERE]");
            }
        }
        // Stdin closed: the real server keeps running until it is stopped or killed, so does this one.
        Thread.currentThread().join();
    }

    /** Whether ./eula.txt says eula=true; writes the file with eula=false when it is missing. */
    static boolean eulaAgreed() throws IOException {
        Path file = Paths.get("eula.txt");
        if (!Files.exists(file)) {
            log("WARN", "Failed to load eula.txt");
            Files.writeString(file, "#By changing the setting below to TRUE you are indicating your agreement to our EULA "
                + "(https://aka.ms/MinecraftEULA).\neula=false\n", StandardCharsets.UTF_8);
            return false;
        }
        Properties eula = new Properties();
        try (Reader r = Files.newBufferedReader(file, StandardCharsets.UTF_8)) {
            eula.load(r);
        }
        return Boolean.parseBoolean(eula.getProperty("eula", "false").trim());
    }

    /** ./server.properties (key=value, # comments); a default one is written when it is missing. */
    static Properties properties() throws IOException {
        Path file = Paths.get("server.properties");
        if (!Files.exists(file)) {
            log("WARN", "server.properties does not exist");
            Files.writeString(file, "#Minecraft server properties\nmax-players=20\nmotd=A Minecraft Server\n"
                + "online-mode=true\nserver-ip=\nserver-port=25565\n", StandardCharsets.UTF_8);
        }
        Properties props = new Properties();
        try (Reader r = Files.newBufferedReader(file, StandardCharsets.UTF_8)) {
            props.load(r);
        }
        return props;
    }

    static int number(String text, int fallback) {
        try {
            return text == null ? fallback : Integer.parseInt(text.trim());
        } catch (NumberFormatException e) {
            return fallback;
        }
    }

    static synchronized void log(String level, String message) {
        System.out.println("[" + LocalTime.now().format(CLOCK) + "] [Server thread/" + level + "]: " + message);
        System.out.flush();
    }

    /** Takes connections one after another, each on its own thread. */
    static void serve(ServerSocket listener) {
        while (!listener.isClosed()) {
            try {
                Socket socket = listener.accept();
                Thread t = new Thread(() -> talk(socket), "Netty Server IO");
                t.setDaemon(true);
                t.start();
            } catch (IOException e) {
                if (listener.isClosed()) return;
            }
        }
    }

    /** One connection: the handshake, then the status request and ping, or a login that is turned away. */
    static void talk(Socket socket) {
        try (socket) {
            socket.setSoTimeout(30000);
            DataInputStream in = new DataInputStream(new BufferedInputStream(socket.getInputStream()));
            OutputStream out = socket.getOutputStream();
            DataInputStream handshake = packet(in);
            if (varInt(handshake) != 0x00) return;
            varInt(handshake);                      // the client's protocol version
            string(handshake);                      // the address it asked for
            handshake.readUnsignedShort();          // the port
            int next = varInt(handshake);
            if (next == 2) {
                send(out, 0x00, string("{\"text\":\"This server is a stand-in and takes no players\"}"));
                return;
            }
            if (next != 1) return;
            while (true) {
                DataInputStream p = packet(in);
                int id = varInt(p);
                if (id == 0x00) {
                    send(out, 0x00, string(status()));
                } else if (id == 0x01) {
                    ByteArrayOutputStream pong = new ByteArrayOutputStream();
                    new DataOutputStream(pong).writeLong(p.readLong());
                    send(out, 0x01, pong.toByteArray());
                    return;
                } else {
                    return;
                }
            }
        } catch (IOException e) {
            // the client went away or sent something else: drop it
        }
    }

    static String status() {
        return "{\"version\":{\"name\":\"" + VERSION + "\",\"protocol\":" + PROTOCOL + "},\"players\":{\"max\":" + maxPlayers
            + ",\"online\":0,\"sample\":[]},\"description\":{\"text\":" + json(motd) + "}}";
    }

    static String json(String s) {
        StringBuilder sb = new StringBuilder("\"");
        for (char c : s.toCharArray()) {
            if (c == '"' || c == '\\') sb.append('\\').append(c);
            else if (c < 0x20) sb.append(String.format("\\u%04x", (int) c));
            else sb.append(c);
        }
        return sb.append('"').toString();
    }

    /** The next packet's body: a VarInt length, then that many bytes. */
    static DataInputStream packet(DataInputStream in) throws IOException {
        int length = varInt(in);
        if (length <= 0 || length > 32767) throw new IOException("bad packet length " + length);
        byte[] body = new byte[length];
        in.readFully(body);
        return new DataInputStream(new ByteArrayInputStream(body));
    }

    static void send(OutputStream out, int id, byte[] payload) throws IOException {
        ByteArrayOutputStream body = new ByteArrayOutputStream();
        writeVarInt(body, id);
        body.write(payload);
        ByteArrayOutputStream framed = new ByteArrayOutputStream();
        writeVarInt(framed, body.size());
        body.writeTo(framed);
        out.write(framed.toByteArray());
        out.flush();
    }

    static int varInt(DataInputStream in) throws IOException {
        int value = 0;
        for (int shift = 0; shift < 35; shift += 7) {
            int b = in.readUnsignedByte();
            value |= (b & 0x7F) << shift;
            if ((b & 0x80) == 0) return value;
        }
        throw new IOException("VarInt too long");
    }

    static void writeVarInt(OutputStream out, int value) throws IOException {
        while ((value & ~0x7F) != 0) {
            out.write((value & 0x7F) | 0x80);
            value >>>= 7;
        }
        out.write(value);
    }

    static String string(DataInputStream in) throws IOException {
        int length = varInt(in);
        if (length < 0 || length > 32767 * 3) throw new IOException("bad string length " + length);
        byte[] bytes = new byte[length];
        in.readFully(bytes);
        return new String(bytes, StandardCharsets.UTF_8);
    }

    static byte[] string(String s) throws IOException {
        byte[] bytes = s.getBytes(StandardCharsets.UTF_8);
        ByteArrayOutputStream out = new ByteArrayOutputStream();
        writeVarInt(out, bytes.length);
        out.write(bytes);
        return out.toByteArray();
    }
}
