// Stand-in for the NeoForge 21.1.248 installer. Run as `java -jar installer --install-client DIR`,
// it writes what the real one leaves in DIR and the launcher reads: the version JSON with its
// libraries, the patched client and NeoForge jars, and the module jars the game starts from, among
// them bootstraplauncher-2.0.2.jar with the game stand-in inside.
import java.io.*;
import java.nio.file.*;
import java.util.*;
import java.util.jar.*;

public class Installer {
    static final String VERSION = "21.1.248";
    static final String[][] LIBS = {
        // group, artifact, version, classifier, Automatic-Module-Name
        {"cpw.mods", "bootstraplauncher", "2.0.2", "", "cpw.mods.bootstraplauncher"},
        {"cpw.mods", "securejarhandler", "3.0.8", "", "cpw.mods.securejarhandler"},
        {"org.ow2.asm", "asm-commons", "9.10.1", "", "org.objectweb.asm.commons"},
        {"org.ow2.asm", "asm-util", "9.10.1", "", "org.objectweb.asm.util"},
        {"org.ow2.asm", "asm-analysis", "9.10.1", "", "org.objectweb.asm.tree.analysis"},
        {"org.ow2.asm", "asm-tree", "9.10.1", "", "org.objectweb.asm.tree"},
        {"org.ow2.asm", "asm", "9.10.1", "", "org.objectweb.asm"},
        {"net.neoforged", "JarJarFileSystems", "0.4.1", "", "cpw.mods.jarhandling.jarjar"},
        {"net.neoforged", "neoforge", VERSION, "client", ""},
        {"net.minecraft", "client", "1.21.1-20240808.144430", "srg", ""},
    };

    public static void main(String[] args) throws IOException {
        if (args.length != 2 || !args[0].equals("--install-client")) {
            System.err.println("usage: java -jar neoforge-installer.jar --install-client <game dir>");
            System.exit(2);
        }
        Path dir = Paths.get(args[1]);
        Path vanilla = dir.resolve("versions/1.21.1/1.21.1.jar");
        if (!Files.isRegularFile(vanilla)) {
            System.err.println("Minecraft 1.21.1 is not installed in " + dir + ": " + vanilla + " is missing");
            System.exit(1);
        }

        StringBuilder json = new StringBuilder("{\n  \"id\": \"neoforge-" + VERSION + "\",\n  \"inheritsFrom\": \"1.21.1\",\n  \"libraries\": [");
        for (int i = 0; i < LIBS.length; i++) {
            String[] l = LIBS[i];
            String file = l[1] + "-" + l[2] + (l[3].isEmpty() ? "" : "-" + l[3]) + ".jar";
            String path = l[0].replace('.', '/') + "/" + l[1] + "/" + l[2] + "/" + file;
            writeJar(dir.resolve("libraries").resolve(path), l[4], l[1].equals("bootstraplauncher"));
            json.append(i == 0 ? "\n" : ",\n")
                .append("    {\"name\": \"").append(l[0]).append(':').append(l[1]).append(':').append(l[2])
                .append(l[3].isEmpty() ? "" : ":" + l[3])
                .append("\", \"downloads\": {\"artifact\": {\"path\": \"").append(path)
                .append("\", \"url\": \"https://maven.neoforged.net/releases/").append(path).append("\"}}}");
        }
        json.append("\n  ]\n}\n");
        Path versionJson = dir.resolve("versions/neoforge-" + VERSION + "/neoforge-" + VERSION + ".json");
        Files.createDirectories(versionJson.getParent());
        Files.writeString(versionJson, json);
        System.out.println("NeoForge " + VERSION + " installed in " + dir);
    }

    static void writeJar(Path jar, String moduleName, boolean withGame) throws IOException {
        Files.createDirectories(jar.getParent());
        Manifest mf = new Manifest();
        mf.getMainAttributes().put(Attributes.Name.MANIFEST_VERSION, "1.0");
        if (!moduleName.isEmpty()) mf.getMainAttributes().putValue("Automatic-Module-Name", moduleName);
        try (JarOutputStream out = new JarOutputStream(Files.newOutputStream(jar), mf)) {
            if (!withGame) return;
            String cls = "cpw/mods/bootstraplauncher/BootstrapLauncher.class";
            try (InputStream in = Installer.class.getResourceAsStream("/" + cls)) {
                out.putNextEntry(new JarEntry(cls));
                in.transferTo(out);
            }
        }
    }
}
