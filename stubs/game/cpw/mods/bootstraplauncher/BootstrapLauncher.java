// Stand-in for Minecraft with NeoForge: the class the launcher starts the game through. It records
// where the real game would act (the player's name, the launcher's sign-in, the language from
// options.txt and the mods it would load) in logs/latest.log of the game folder and on its output,
// stays up a few seconds like a running game, and exits 0.
package cpw.mods.bootstraplauncher;

import java.io.IOException;
import java.nio.file.*;
import java.util.*;
import java.util.stream.*;

public class BootstrapLauncher {
    public static void main(String[] args) throws Exception {
        Map<String, String> opts = new HashMap<>();
        for (int i = 0; i + 1 < args.length; i++)
            if (args[i].startsWith("--")) opts.put(args[i].substring(2), args[i + 1]);
        Path gameDir = Paths.get(opts.getOrDefault("gameDir", "."));

        List<String> log = new ArrayList<>();
        log.add("username: " + opts.get("username"));
        log.add("ml.nick: " + System.getProperty("ml.nick"));
        log.add("ml.token: " + (System.getProperty("ml.token") != null ? "given" : "none"));
        Path options = gameDir.resolve("options.txt");
        if (Files.exists(options))
            for (String line : Files.readAllLines(options))
                if (line.startsWith("lang:")) log.add(line);
        Path mods = gameDir.resolve("mods");
        if (Files.isDirectory(mods))
            try (Stream<Path> s = Files.list(mods)) {
                s.map(p -> p.getFileName().toString()).filter(n -> n.endsWith(".jar")).sorted()
                 .forEach(n -> log.add("mod: " + n));
            }

        Files.createDirectories(gameDir.resolve("logs"));
        Files.write(gameDir.resolve("logs/latest.log"), log);
        log.forEach(System.out::println);
        Thread.sleep(3000);
    }
}
