/*
 * Maps a SQL Server wait type name to a WaitExplanation record that holds Danish guidance text.
 * Lookup normalizes the name, then scans the Families array in order and returns the first entry
 * whose comma-separated Family pattern list matches, either exactly or by a trailing-asterisk
 * prefix. Names that no family covers fall through to a small switch. It handles a few aliases,
 * builds a fresh entry for names WaitCatalog.IsBenign accepts, and otherwise uses the Generic
 * fallback, which gets a category from WaitCatalog.Categorize through Category. The seven public
 * fields are shared instances that other code can use directly, and Families must be initialized
 * after them.
 */
namespace OblaLin.Core.Data;

/// <summary>Slå op i en ventetype: dansk forklaring og handling.</summary>
public static class WaitKnowledge
{
    /// <summary>
    /// Returns an explanation for one wait type name. A matching family comes back as its shared
    /// static instance, so LCK_M_X and LCK_M_S give the same object, while the benign and Generic
    /// results are new records on each call. In the family case the record's Family value is the
    /// pattern (for example "LCK_M_*"), not the name the caller passed. In the benign and Generic
    /// cases it is the normalized name.
    /// </summary>
    public static WaitExplanation Lookup(string waitType)
    {
        // A null name throws ArgumentNullException before any matching. An empty or
        // whitespace-only name is allowed: it trims to an empty key, which neither an exact
        // pattern nor a prefix pattern can match, so it reaches the switch below.
        ArgumentNullException.ThrowIfNull(waitType);
        // Makes matching insensitive to case and padding, so " pageiolatch_sh " becomes
        // "PAGEIOLATCH_SH". The comparisons below are ordinal against this upper-cased key, so
        // every Family pattern must itself be written in upper case or it can never match.
        var key = waitType.Trim().ToUpperInvariant();

        // Families is scanned in declaration order and the first matching pattern wins. The
        // current prefix patterns (LCK_M_, PAGEIOLATCH_, CXSYNC_, PAGELATCH_, PREEMPTIVE_, LATCH_)
        // do not overlap each other or any exact name, so order does not change today's results. A
        // new entry whose pattern overlaps an earlier one would be shadowed by it.
        foreach (var family in Families)
        {
            // Family holds one or more patterns separated by commas, such as "BACKUPIO,
            // BACKUPBUFFER". TrimEntries strips the space after the comma, so the second pattern
            // is "BACKUPBUFFER" and can match exactly. RemoveEmptyEntries drops blanks left by a
            // stray or trailing comma. The split is redone for every family on every call; nothing
            // is cached.
            foreach (var member in family.Family.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                // A pattern ending in '*' becomes a prefix test on the text before the star.
                // "LCK_M_*" yields "LCK_M_", so both "LCK_M_IX" and "LCK_M_SCH_M" match the Locks
                // entry. Any other pattern needs an exact ordinal match, so "WRITELOG" does not
                // match a longer name that starts with it. A star anywhere but at the end is
                // compared as a literal character.
                var match = member.EndsWith('*')
                    ? key.StartsWith(member[..^1], StringComparison.Ordinal)
                    : key == member;
                // The first match ends the whole search, so later patterns in the same family and
                // all later families are never examined.
                if (match)
                    return family;
            }
        }

        // Reached only when no family pattern matched. EXCHANGE has no pattern of its own and gets
        // the shared Parallelism entry. NETWORKIO is an alias: the recursive call matches
        // "ASYNC_NETWORK_IO" exactly in the loop, so recursion stops after one level and returns
        // that entry with Family "ASYNC_NETWORK_IO". Names that WaitCatalog.IsBenign accepts get a
        // new Known record with the normalized name as Family and a null seventh text. Families
        // are checked first, so a benign name that also matches a family gets the family's text
        // instead. Everything else goes to Generic.
        return key switch
        {
            "EXCHANGE" or "CXSYNC_PORT" or "CXSYNC_CONSUMER" => Parallelism,
            "NETWORKIO" => Lookup("ASYNC_NETWORK_IO"),
            _ when WaitCatalog.IsBenign(key) => new WaitExplanation(
                key,
                "Baggrundsventetid uden betydning",
                key + " er en ventetid, som SQL Server's egne baggrundsopgaver har med vilje. Den siger intet om belastningen.",
                "Altid.",
                "–",
                "Intet at gøre.",
                null,
                Known: true),
            _ => Generic(key),
        };
    }

    /// <summary>
    /// Fallback for wait types with neither a family entry nor a benign classification. Its Known
    /// flag is always false, and its text embeds both the raw upper-cased name and the Danish
    /// category name so the reader has something to search for. The result is built anew on each
    /// call, so two lookups of the same unknown type give equal records, not the same instance.
    /// </summary>
    private static WaitExplanation Generic(string waitType) => new(
        waitType,
        "Ventetype uden dansk forklaring endnu",
        $"OblaLin Pro har endnu ingen forklaring på {waitType}. Kategorien er {Category(waitType)}.",
        "Vurdér ud fra hvor stor en andel af ventetiden den udgør, og om den er steget i forhold til normalen.",
        "Se Microsofts beskrivelse af ventetypen (linket nedenfor) og docs/analyse.md.",
        "Se på de forespørgsler, der venter på den (nedenfor), og om ventetiden følger et bestemt tidspunkt eller job.",
        null,
        Known: false);

    /// <summary>Kategoriens navn på dansk til den genererede vejledning.</summary>
    private static string Category(string waitType) => WaitCatalog.Categorize(waitType) switch
    {
        WaitCategory.Cpu => "CPU",
        WaitCategory.WorkerThreads => "worker threads",
        WaitCategory.Parallelism => "parallelisme",
        WaitCategory.Locks => "låse",
        WaitCategory.BufferIo => "læsning fra disk",
        WaitCategory.PageLatch => "sider i hukommelsen",
        WaitCategory.Latch => "interne latches",
        WaitCategory.TransactionLog => "transaktionsloggen",
        WaitCategory.Memory => "hukommelse",
        WaitCategory.Network => "netværk og klient",
        WaitCategory.OtherIo => "anden I/O",
        WaitCategory.AvailabilityGroups => "Availability Groups",
        WaitCategory.Preemptive => "Windows/eksterne kald",
        _ => "anden",
    };

    /// <summary>
    /// Public, so other code can refer to this entry directly, and it is the same instance Lookup
    /// returns for any LCK_M_ name. As in every entry, the first argument is the pattern list that
    /// Lookup splits and matches. The seventh argument is an optional extra note that may be null.
    /// Known is true because the text is written out rather than generated.
    /// </summary>
    public static readonly WaitExplanation Locks = new(
        "LCK_M_*",
        "Venter på en lås",
        "En stor del af ventetiden er LCK_M_*: sessioner venter på låse, som andre sessioner holder. Det skyldes typisk lange transaktioner, manglende indexes (så opdateringer låser flere rækker end nødvendigt) eller læsninger, der blokeres af skrivninger.",
        "Korte låseventetider (millisekunder) er normalt, når mange arbejder på de samme data. Det bliver et problem, når enkelte ventetider varer sekunder, eller når mange sessioner venter på den samme.",
        "Lange transaktioner, en transaktion der står åben (fx en bruger midt i en dialog), opdateringer uden passende index, eskalering til tabellås ved store opdateringer, og læsere der venter på skrivere (READ COMMITTED uden row versioning). Bogstaverne efter LCK_M_ angiver låsetypen: S (læs), U (opdatér), X (skriv), IS/IX/IU (hensigt), SCH_S/SCH_M (skema), RS/RIn/RX (range, ved SERIALIZABLE).",
        "Se blocking-fundene for, hvem der blokerer. Hold transaktioner korte, tilføj indexes til WHERE-betingelserne i opdateringer, og overvej READ_COMMITTED_SNAPSHOT, så læsere ikke blokeres af skrivere (test først: det belaster tempdb og ændrer adfærd for kode, der er afhængig af låse).",
        "AX bruger optimistisk samtidighed for de fleste tabeller, men nummerserier (NUMBERSEQUENCETABLE), lagerposter og batchjob, der opdaterer mange rækker i én transaktion, giver typisk LCK_M_U/LCK_M_X. AX 2009/2012 kører som standard med READ_COMMITTED_SNAPSHOT slået til; er det slået fra, giver læsninger LCK_M_S.",
        Known: true);

    /// <summary>
    /// Covers every PAGEIOLATCH_ variant with one prefix. That prefix is distinct from PAGELATCH_*,
    /// so a key like PAGEIOLATCH_SH never reaches the PageLatch entry, and the reverse holds too.
    /// </summary>
    public static readonly WaitExplanation BufferIo = new(
        "PAGEIOLATCH_*",
        "Venter på at læse data fra disk",
        "PAGEIOLATCH-ventetider betyder, at sider skal læses fra disk, fordi de ikke er i buffer pool. Årsagen er enten for lidt hukommelse, forespørgsler der læser langt mere end nødvendigt (scans, manglende indexes), eller langsom storage. Høj ventetid er et symptom; årsagen skal findes.",
        "Lidt PAGEIOLATCH_SH er normalt, især efter genstart og når der læses data, der sjældent bruges (rapporter, natlige job).",
        "Forespørgsler der scanner store tabeller, for lidt hukommelse til de data, der bruges ofte (lav Page Life Expectancy), langsom eller overbelastet storage. _SH er læsning, _EX/_UP er sider, der skal ændres.",
        "Tjek først I/O-latens pr. fil (hvis den er lav, er problemet mængden af læsninger, ikke disken). Find de forespørgsler, der læser mest, i Query Store eller sys.dm_exec_query_stats, og se på deres planer og indexes. Tjek derefter, om max server memory er sat fornuftigt.",
        "I AX skyldes det ofte manglende indexes på kundetilpassede tabeller eller forespørgsler uden DATAAREAID (og PARTITION fra AX 2012) først i indexet.",
        Known: true);

    /// <summary>
    /// The only entry with three patterns: CXPACKET and CXCONSUMER match exactly, and CXSYNC_*
    /// matches by prefix. It is also the target of the EXCHANGE alias in Lookup's switch, so
    /// changing its text changes that answer as well.
    /// </summary>
    public static readonly WaitExplanation Parallelism = new(
        "CXPACKET, CXCONSUMER, CXSYNC_*",
        "Parallelle forespørgsler venter på hinanden",
        "CXPACKET er i sig selv normalt for parallelle planer. Når det dominerer, betyder det typisk mange små forespørgsler, der unødigt går parallelt, eller skæv fordeling af rækker mellem trådene.",
        "CXCONSUMER (fra 2016 SP2/2017 CU3) er forbrugersiden og næsten altid harmløs. CXPACKET og CXSYNC_PORT/CXSYNC_CONSUMER i moderat mængde er normalt på en server med rapporter og store forespørgsler.",
        "Lav cost threshold for parallelism (standard 5), MAXDOP 0 på en server med mange kerner, manglende indexes så forespørgsler scanner, og forældede statistikker der giver skæv fordeling mellem tråde.",
        "Tjek cost threshold for parallelism og MAXDOP (se konfigurationsfund). Find de parallelle forespørgsler med højest CPU i Query Store; ofte fjerner et bedre index behovet for parallelisme.",
        "Microsoft anbefaler MAXDOP 1 for Dynamics AX 2009/2012 (og AX 4.0), fordi AX' mange korte OLTP-forespørgsler ikke har gavn af parallelisme. Ses CXPACKET på en AX-database, er MAXDOP sandsynligvis ikke sat til 1.",
        Known: true);

    /// <summary>
    /// Matched by the PAGELATCH_ prefix. The LATCH_* entry further down never catches PAGELATCH_
    /// names, because prefix matching compares from the start of the key.
    /// </summary>
    public static readonly WaitExplanation PageLatch = new(
        "PAGELATCH_*",
        "Konkurrence om sider i hukommelsen",
        "PAGELATCH-ventetider er konkurrence om sider, der allerede er i hukommelsen. De to klassiske årsager er allokeringssider i tempdb (mange midlertidige objekter) og 'last page insert' på et index med stigende nøgle.",
        "Korte PAGELATCH-ventetider er normalt under travl indsættelse.",
        "Mange samtidige oprettelser af temp-tabeller med for få tempdb-datafiler (PFS/GAM/SGAM-sider), og mange samtidige indsættelser i den sidste side af et index med stigende nøgle (identity, dato, RECID).",
        "Tjek wait_resource i sys.dm_exec_requests under belastning: 2:x:y betyder tempdb (tilføj lige store datafiler, se tempdb-fund). Ved en brugertabel: overvej OPTIMIZE_FOR_SEQUENTIAL_KEY (2019+) eller en anden nøgle.",
        "AX bruger mange temp-tabeller (TempDB-tabeller i AX 2012): tempdb bør have flere lige store datafiler.",
        Known: true);

    /// <summary>
    /// Exact match on THREADPOOL only. The seventh argument is passed as null here and in
    /// SchedulerYield, so code reading that value must allow for null.
    /// </summary>
    public static readonly WaitExplanation ThreadPool = new(
        "THREADPOOL",
        "SQL Server løber tør for worker threads",
        "THREADPOOL-ventetider betyder, at nye opgaver ikke kunne få en worker thread. Imens hænger nye forbindelser og forespørgsler, og serveren virker død udefra. Årsagen er næsten altid massiv blocking (mange sessioner, der venter på den samme lås) eller mange samtidige parallelle forespørgsler.",
        "Aldrig. Selv korte THREADPOOL-ventetider betyder, at serveren i et øjeblik ikke kunne tage imod mere arbejde.",
        "En head blocker, som hundredvis af sessioner venter på, mange parallelle forespørgsler på én gang, eller for få CPU'er til belastningen.",
        "Find head blocker (se blocking-fund) og løs den. Brug Dedicated Admin Connection (ADMIN:), hvis almindelige forbindelser hænger. Hæv ikke 'max worker threads' som løsning; det flytter kun problemet.",
        null,
        Known: true);

    /// <summary>
    /// Exact match on WRITELOG. The LOGBUFFER entry in Families refers readers to this one in its
    /// text, but the two are separate records with separate patterns.
    /// </summary>
    public static readonly WaitExplanation WriteLog = new(
        "WRITELOG",
        "Commits venter på at skrive til transaktionsloggen",
        "Hver commit venter, til loggen er skrevet til disk. Gennemsnitligt over 5 ms pr. WRITELOG-wait gør alle skrivende transaktioner langsommere og begrænser, hvor mange commits serveren kan nå pr. sekund.",
        "WRITELOG findes på alle servere, der skriver. Det er normalt, så længe den gennemsnitlige ventetid pr. wait er under 1–2 ms (lokal SSD) eller 5 ms.",
        "Langsom storage under logfilen, logfilen på samme disk som datafilerne, mange små transaktioner (commit pr. række i en løkke), eller synkron replikering.",
        "Tjek skrivelatens på logfilerne (se I/O-fund). Placér loggen på hurtig storage med lav latens, adskilt fra datafiler. Undgå mange små transaktioner i løkker; saml dem i batches. Overvej delayed durability kun, hvis datatab ved nedbrud er acceptabelt.",
        "AX-batchjob, der poster mange enkelttransaktioner (fx lagerposteringer), giver mange commits; hurtig log-storage betyder meget.",
        Known: true);

    /// <summary>
    /// Exact match on SOS_SCHEDULER_YIELD. This is the last of the public entries, and all of them
    /// must stay declared above Families.
    /// </summary>
    public static readonly WaitExplanation SchedulerYield = new(
        "SOS_SCHEDULER_YIELD",
        "Forespørgsler har brugt deres tid på CPU'en og venter på at komme til igen",
        "En task har brugt sit tidskvantum (4 ms) på CPU'en og har frivilligt givet plads til andre. Den venter så på at komme til igen. Meget af det betyder, at CPU'en er den begrænsende ressource.",
        "Altid til stede på en server, der arbejder. Det er kun et problem, når CPU-forbruget samtidig er højt, eller signal wait er over ca. 25 %.",
        "CPU-tunge forespørgsler: scans af data i hukommelsen, manglende indexes, implicitte konverteringer, skalare funktioner, for mange kompileringer.",
        "Find forespørgslerne med højest CPU-forbrug i Query Store eller sys.dm_exec_query_stats og optimér dem (manglende indexes, implicitte konverteringer, skalare funktioner). Tjek MAXDOP og cost threshold for parallelism. Mere CPU er først svaret, når forespørgslerne er effektive.",
        null,
        Known: true);

    /// <summary>
    /// Static field initializers run in textual order, so this array must stay below the seven
    /// public fields it lists. If it were moved above them, it would capture null references and
    /// Lookup would throw a NullReferenceException on the first family. Its order is also the match
    /// order. Entries after SchedulerYield exist only here and are built once, and several omit the
    /// seventh argument entirely. SOS_WORK_DISPATCHER and WAITFOR are matched here before Lookup's
    /// benign check, so they get these written texts however WaitCatalog classifies them.
    /// </summary>
    private static readonly WaitExplanation[] Families =
    [
        Locks,
        BufferIo,
        Parallelism,
        PageLatch,
        ThreadPool,
        WriteLog,
        SchedulerYield,
        new WaitExplanation(
            "LOGBUFFER",
            "Venter på plads i logbufferen",
            "En session venter på plads i logbufferen i hukommelsen, fordi den ikke bliver skrevet til disk hurtigt nok.",
            "Sjælden og kortvarig på en sund server.",
            "Langsom log-storage, eller meget store mængder log på kort tid (indexvedligehold, store opdateringer).",
            "Behandles som WRITELOG: tjek skrivelatens på logfilerne og storage under dem.",
            Known: true),
        new WaitExplanation(
            "ASYNC_NETWORK_IO",
            "SQL Server venter på, at klienten henter data",
            "SQL Server har resultatet klar, men klienten (applikationen) læser det ikke hurtigt nok. Ventetiden er i klienten eller netværket, ikke i SQL Server.",
            "Normalt ved store resultatsæt over netværk og ved klienter, der behandler række for række.",
            "Applikationer, der henter mange rækker og behandler dem én ad gangen, rapporter der henter hele tabeller, et langsomt netværk eller en overbelastet applikationsserver.",
            "Find hvilken applikation og forespørgsel det er (forespørgslerne nedenfor). Hent kun de rækker og kolonner, der bruges, og behandl resultatet hurtigt. Tjek CPU og netværk på applikationsserveren. At give SQL Server mere hukommelse eller CPU hjælper ikke.",
            "I AX er det typisk AOS'en: en AOS-server med høj CPU, eller X++-kode der løber igennem mange poster med while select og laver arbejde pr. post.",
            Known: true),
        new WaitExplanation(
            "RESOURCE_SEMAPHORE",
            "Forespørgsler venter på hukommelse til at køre",
            "En forespørgsel skal bruge hukommelse til sortering eller hash (memory grant) og venter, fordi der ikke er nok ledig. Den er ikke begyndt at køre endnu.",
            "Aldrig i længere tid. Ses det, er Memory Grants Pending større end 0.",
            "Forespørgsler med store memory grants (store sorteringer og hash joins, ofte pga. forkerte estimater), for lidt hukommelse, eller mange samtidige rapporter.",
            "Find forespørgslerne med de største memory grants (sys.dm_exec_query_memory_grants), opdatér statistikker og tilføj indexes, så de ikke skal sortere så meget. Tjek max server memory. Resource Governor kan begrænse grants for rapporter.",
            Known: true),
        new WaitExplanation(
            "RESOURCE_SEMAPHORE_QUERY_COMPILE",
            "Kompileringer venter på hukommelse",
            "For mange store forespørgsler kompileres samtidig, og SQL Server begrænser hvor mange der må bruge meget hukommelse til kompilering.",
            "Sjælden. Ses typisk ved mange ad hoc-forespørgsler, der ikke genbruger planer.",
            "Mange forskellige ad hoc-forespørgsler (literaler i stedet for parametre), meget komplekse forespørgsler, eller plan cache, der tømmes ofte.",
            "Tjek SQL Compilations/sec mod Batch Requests/sec. Brug parametre, overvej 'optimize for ad hoc workloads' og forced parameterization for en database med mange ens ad hoc-forespørgsler.",
            "AX sender forespørgsler med literaler, når 'Use literals' er valgt på forespørgslen eller tabellen; det giver mange kompileringer.",
            Known: true),
        new WaitExplanation(
            "CMEMTHREAD",
            "Konkurrence om en delt hukommelsesstruktur",
            "Tråde venter på adgang til et hukommelsesobjekt, der deles af mange. Ses på servere med mange kerner og mange samtidige kompileringer.",
            "Kortvarigt og i små mængder.",
            "Mange ad hoc-forespørgsler, der skal i plan cache samtidig, særligt på NUMA-servere med mange kerner.",
            "Reducér antallet af kompileringer (parametre, 'optimize for ad hoc workloads'). Trace flag 8048 (2014 og ældre) partitionerer objekterne pr. CPU; fra 2016 sker det automatisk.",
            Known: true),
        new WaitExplanation(
            "IO_COMPLETION",
            "Venter på I/O, der ikke er læsning af datasider",
            "Venter på anden I/O end datasider: sort og hash, der skriver til tempdb, læsning af logfilen ved fx rollback, og ved oprettelse af filer.",
            "Ses ved store sorteringer, backup/restore og ved databasestart.",
            "Store sorteringer og hash joins, der spildes til tempdb, langsom tempdb-storage, langsom logfil.",
            "Find forespørgsler med spill til tempdb (Sort/Hash Warnings i planen), og tjek latens på tempdb og logfiler.",
            Known: true),
        new WaitExplanation(
            "ASYNC_IO_COMPLETION",
            "Venter på asynkron I/O, typisk backup eller filvækst",
            "Venter på asynkron I/O: backup-læsning, oprettelse eller udvidelse af filer uden Instant File Initialization, og databasesnapshots.",
            "Normalt under backup, restore og filvækst.",
            "Backup, filvækst (særligt logfiler, som altid skal nulstilles), manglende Instant File Initialization.",
            "Hvis det falder sammen med backup, er det forventet. Ellers: slå Instant File Initialization til og sæt autogrowth til faste, passende størrelser.",
            Known: true),
        new WaitExplanation(
            "BACKUPIO, BACKUPBUFFER",
            "Backup venter på disk eller bånd",
            "Backup eller restore venter på at læse eller skrive data. BACKUPIO er ventetid på backupmediet, BACKUPBUFFER på buffere.",
            "Normalt under backup og restore.",
            "Langsomt backupmål (netværksdrev, bånd), backup af mange databaser på én gang, eller backup-software der læser langsomt.",
            "Sammenhold med backuptiderne. Backup til hurtigere mål, kompression, flere filer (striping) eller spredning af backups over tid.",
            Known: true),
        new WaitExplanation(
            "HADR_SYNC_COMMIT",
            "Commits venter på den synkrone replika",
            "Med synkron Availability Group venter hver commit på, at den sekundære replika har skrevet loggen.",
            "Altid lidt til stede med synkron commit; et par millisekunder pr. commit er normalt.",
            "Netværkslatens til den sekundære replika, langsom log-storage på den sekundære, eller en sekundær med redo-kø.",
            "Tjek netværket og log-storage på den sekundære replika. Overvej asynkron commit for replikaer, der ikke skal bruges til automatisk failover.",
            Known: true),
        new WaitExplanation(
            "OLEDB",
            "Venter på en linked server eller en DMV-funktion",
            "SQL Server venter på svar fra en OLE DB-udbyder: oftest en linked server-forespørgsel, men også visse DMV-funktioner og DBCC.",
            "Normalt ved brug af linked servers og under DBCC CHECKDB.",
            "Langsomme forespørgsler mod linked servers, eller forespørgsler, der henter hele fjerntabeller over netværket.",
            "Find forespørgslerne nedenfor. Lad den fjerne server filtrere (OPENQUERY), og hent kun de rækker, der skal bruges.",
            Known: true),
        new WaitExplanation(
            "PREEMPTIVE_*",
            "SQL Server venter på Windows eller en ekstern komponent",
            "Tråden har overladt kontrollen til Windows (filsystem, netværk, sikkerhed, COM) eller en ekstern komponent, og SQL Server kan ikke se ind i den ventetid.",
            "Mange PREEMPTIVE_* er normale baggrundsopgaver. Navnet efter PREEMPTIVE_OS_ siger hvilket kald, fx AUTHENTICATIONOPS (AD-login), WRITEFILEGATHER (filvækst).",
            "Langsom domænecontroller ved Windows-login, filvækst uden Instant File Initialization, linked servers, CLR og extended stored procedures.",
            "Se navnet: PREEMPTIVE_OS_AUTHENTICATIONOPS → tjek forbindelsen til domænecontrolleren; PREEMPTIVE_OS_WRITEFILEGATHER → slå Instant File Initialization til.",
            Known: true),
        new WaitExplanation(
            "LATCH_*",
            "Konkurrence om interne strukturer i SQL Server",
            "Latches beskytter interne strukturer i hukommelsen (ikke datasider). LATCH_EX og LATCH_SH er ventetid på dem.",
            "Små mængder er normale.",
            "Typisk ACCESS_METHODS_DATASET_PARENT (parallelle scans) eller FGCB_ADD_REMOVE (filvækst). Hvilken latch det er, står i sys.dm_os_latch_stats.",
            "Se sys.dm_os_latch_stats for hvilken latch det er. Parallelle scans: se CXPACKET. Filvækst: sæt passende autogrowth og Instant File Initialization.",
            Known: true),
        new WaitExplanation(
            "MSQL_XP",
            "Venter på en extended stored procedure",
            "SQL Server venter på, at en extended stored procedure (xp_…) bliver færdig, fx xp_cmdshell eller tredjeparts backupværktøjer.",
            "Normalt for job, der bruger xp_cmdshell, og for visse backupværktøjer.",
            "Lange kommandoer kørt med xp_cmdshell, tredjepartsudvidelser, der hænger.",
            "Find hvilken procedure det er (forespørgslerne nedenfor) og om ventetiden svarer til, at den gør noget langvarigt.",
            Known: true),
        new WaitExplanation(
            "WAIT_ON_SYNC_STATISTICS_REFRESH",
            "Forespørgsler venter på, at statistik bliver opdateret",
            "En forespørgsel skal bruge en statistik, der er forældet, og venter på, at SQL Server opdaterer den, før den kan kompilere.",
            "Lidt er normalt efter store dataændringer.",
            "Store tabeller, hvor automatisk statistikopdatering sker midt i travl drift.",
            "Slå AUTO_UPDATE_STATISTICS_ASYNC til for databasen, så forespørgsler bruger den gamle statistik, mens den nye bygges, og opdatér statistik i et vedligeholdelsesvindue.",
            "For AX-databaser er AUTO_UPDATE_STATISTICS_ASYNC en almindelig anbefaling sammen med natlig statistikopdatering.",
            Known: true),
        new WaitExplanation(
            "SOS_WORK_DISPATCHER",
            "Ledig worker-tråd venter på arbejde",
            "En ledig tråd venter på at få tildelt arbejde. Ikke et problem.",
            "Altid.",
            "–",
            "Intet at gøre.",
            Known: true),
        new WaitExplanation(
            "WAITFOR",
            "Forespørgslen venter med vilje (WAITFOR)",
            "Koden har selv bedt om at vente med WAITFOR DELAY eller WAITFOR RECEIVE.",
            "Altid, når koden gør det med vilje.",
            "Kode, job eller Service Broker, der venter med vilje.",
            "Intet at gøre i SQL Server; se på koden, hvis ventetiden ikke er forventet.",
            Known: true),
    ];
}
