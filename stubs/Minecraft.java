// Stand-in for the game: started as `java [JVM options] stubs/Minecraft.java --gameDir DIR`, it
// reads every file in DIR/mods into memory, as the game's mod loader does, and runs until ended.
import java.io.File;
import java.nio.file.Files;
import java.util.ArrayList;
import java.util.List;

public class Minecraft {
    static final List<byte[]> loaded = new ArrayList<>();

    public static void main(String[] args) throws Exception {
        for (int i = 0; i + 1 < args.length; i++) {
            if (!args[i].equals("--gameDir")) continue;
            File[] mods = new File(args[i + 1], "mods").listFiles();
            if (mods != null) for (File f : mods) if (f.isFile()) loaded.add(Files.readAllBytes(f.toPath()));
        }
        while (true) Thread.sleep(60000);
    }
}
