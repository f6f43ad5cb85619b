/*
 * Defines the SQLite schema as two versioned scripts. The second script alters, drops and
 * recreates objects made by the first, so it only applies to a database that already has V1. The
 * core tables for spaces, resources and their membership sit beside an FTS5 table, SearchIndex,
 * which triggers keep in step on each insert, update and delete. Each indexed row is keyed by its
 * GUID with hyphens removed plus an EntityKind tag. Every update or delete trigger finds its entry
 * by matching both, because one key can appear under several kinds.
 */
namespace AlbeNor.Data.Migrations;

/// <summary>
/// Both constants hold multi-statement scripts that must run whole and in their written order,
/// since later statements use or drop objects that earlier ones create.
/// </summary>
internal static class Schema
{
    /// <summary>
    /// Spaces are soft-deleted through DeletedUtc, and the partial unique index keeps names unique
    /// case-insensitively only among live rows, so a deleted "Work" does not block a new "work". A
    /// resource stores a URL or a path, never both. Rows with a NativeId are unique per VolumeId,
    /// file and folder rows without one are unique by PathKey, and URL rows are unique by UrlKey.
    /// Deleting a space cascades to its items and notes, but a resource still listed in a space is
    /// refused deletion. A space and its notes share one key, so only EntityKind separates them.
    /// </summary>
    public const string V1 =
        """
        CREATE TABLE Spaces(
          Id TEXT PRIMARY KEY,
          Name TEXT NOT NULL CHECK (length(trim(Name)) > 0),
          Color TEXT NULL,
          Icon TEXT NULL,
          SortOrder INTEGER NOT NULL DEFAULT 0,
          CreatedUtc TEXT NOT NULL,
          UpdatedUtc TEXT NOT NULL,
          DeletedUtc TEXT NULL
        );
        CREATE UNIQUE INDEX UX_Spaces_ActiveName ON Spaces(Name COLLATE NOCASE) WHERE DeletedUtc IS NULL;

        CREATE TABLE SpaceNotes(
          SpaceId TEXT PRIMARY KEY REFERENCES Spaces(Id) ON DELETE CASCADE,
          Body TEXT NOT NULL DEFAULT '',
          UpdatedUtc TEXT NOT NULL
        );

        CREATE TABLE Resources(
          Id TEXT PRIMARY KEY,
          Kind TEXT NOT NULL CHECK (Kind IN ('file','folder','url')),
          Name TEXT NOT NULL,
          Path TEXT NULL,
          PathKey TEXT NULL,
          VolumeId TEXT NULL,
          NativeId TEXT NULL,
          IdentityVersion INTEGER NULL,
          IdentityJson TEXT NULL,
          Url TEXT NULL,
          UrlKey TEXT NULL,
          State TEXT NOT NULL DEFAULT 'available' CHECK (State IN ('available','unavailable','needs_find','changed')),
          StateReason TEXT NULL,
          TrustPath INTEGER NOT NULL DEFAULT 0,
          StateChangedUtc TEXT NULL,
          LastVerifiedUtc TEXT NULL,
          CreatedUtc TEXT NOT NULL,
          CHECK ((Kind='url' AND Url IS NOT NULL AND UrlKey IS NOT NULL AND Path IS NULL)
              OR (Kind<>'url' AND Path IS NOT NULL AND PathKey IS NOT NULL AND Url IS NULL))
        );
        CREATE UNIQUE INDEX UX_Resources_Native ON Resources(VolumeId, NativeId) WHERE NativeId IS NOT NULL;
        CREATE UNIQUE INDEX UX_Resources_PathNoId ON Resources(PathKey) WHERE Kind<>'url' AND NativeId IS NULL;
        CREATE UNIQUE INDEX UX_Resources_Url ON Resources(UrlKey) WHERE Kind='url';
        CREATE INDEX IX_Resources_PathKey ON Resources(PathKey);

        CREATE TABLE SpaceItems(
          SpaceId TEXT NOT NULL REFERENCES Spaces(Id) ON DELETE CASCADE,
          ResourceId TEXT NOT NULL REFERENCES Resources(Id) ON DELETE RESTRICT,
          Label TEXT NULL,
          SortOrder INTEGER NOT NULL DEFAULT 0,
          AddedUtc TEXT NOT NULL,
          PRIMARY KEY (SpaceId, ResourceId)
        );
        CREATE INDEX IX_SpaceItems_Resource ON SpaceItems(ResourceId);

        CREATE TABLE ResourceHistory(
          Id INTEGER PRIMARY KEY AUTOINCREMENT,
          ResourceId TEXT NOT NULL REFERENCES Resources(Id) ON DELETE CASCADE,
          AtUtc TEXT NOT NULL,
          Kind TEXT NOT NULL CHECK (Kind IN ('followed','confirmed','found_by_user','state')),
          OldPath TEXT NULL,
          NewPath TEXT NULL
        );
        CREATE INDEX IX_ResourceHistory_Resource ON ResourceHistory(ResourceId, Id);

        -- EntityId is an INDEXED column (hyphen-less GUID, one token) so triggers can find and change an
        -- entry through the index. Keying on an UNINDEXED column forced a full scan per write: purging 5,000
        -- resources took 23 s with that design. Queries must restrict MATCH to the Title and Body columns.
        CREATE VIRTUAL TABLE SearchIndex USING fts5(
          EntityId, Title, Body, EntityKind UNINDEXED,
          tokenize = 'unicode61 remove_diacritics 2', prefix = '2 3'
        );

        CREATE TRIGGER TR_Spaces_ai AFTER INSERT ON Spaces BEGIN
          INSERT INTO SearchIndex(EntityId, Title, Body, EntityKind) VALUES (replace(new.Id,'-',''), new.Name, '', 'space');
        END;
        CREATE TRIGGER TR_Spaces_au AFTER UPDATE OF Name ON Spaces BEGIN
          UPDATE SearchIndex SET Title = new.Name
          WHERE SearchIndex MATCH 'EntityId:"' || replace(new.Id,'-','') || '"' AND EntityKind = 'space';
        END;
        CREATE TRIGGER TR_Spaces_ad AFTER DELETE ON Spaces BEGIN
          DELETE FROM SearchIndex
          WHERE SearchIndex MATCH 'EntityId:"' || replace(old.Id,'-','') || '"' AND EntityKind = 'space';
        END;

        CREATE TRIGGER TR_Resources_ai AFTER INSERT ON Resources BEGIN
          INSERT INTO SearchIndex(EntityId, Title, Body, EntityKind)
          VALUES (replace(new.Id,'-',''), new.Name, COALESCE(new.Path, new.Url, ''), 'resource');
        END;
        CREATE TRIGGER TR_Resources_au AFTER UPDATE OF Name, Path, Url ON Resources BEGIN
          UPDATE SearchIndex SET Title = new.Name, Body = COALESCE(new.Path, new.Url, '')
          WHERE SearchIndex MATCH 'EntityId:"' || replace(new.Id,'-','') || '"' AND EntityKind = 'resource';
        END;
        CREATE TRIGGER TR_Resources_ad AFTER DELETE ON Resources BEGIN
          DELETE FROM SearchIndex
          WHERE SearchIndex MATCH 'EntityId:"' || replace(old.Id,'-','') || '"' AND EntityKind = 'resource';
        END;

        CREATE TRIGGER TR_SpaceNotes_ai AFTER INSERT ON SpaceNotes BEGIN
          INSERT INTO SearchIndex(EntityId, Title, Body, EntityKind) VALUES (replace(new.SpaceId,'-',''), '', new.Body, 'notes');
        END;
        CREATE TRIGGER TR_SpaceNotes_au AFTER UPDATE OF Body ON SpaceNotes BEGIN
          UPDATE SearchIndex SET Body = new.Body
          WHERE SearchIndex MATCH 'EntityId:"' || replace(new.SpaceId,'-','') || '"' AND EntityKind = 'notes';
        END;
        CREATE TRIGGER TR_SpaceNotes_ad AFTER DELETE ON SpaceNotes BEGIN
          DELETE FROM SearchIndex
          WHERE SearchIndex MATCH 'EntityId:"' || replace(old.SpaceId,'-','') || '"' AND EntityKind = 'notes';
        END;
        """;

    /// <summary>
    /// Adds a searchable Context to resources, so a resource's index Body becomes the trimmed
    /// path-or-URL, a space, and the context. For example, Path 'C:\a.txt' with a NULL Context
    /// yields 'C:\a.txt'. The snippet triggers are created before the notes are copied, so each
    /// non-blank note is indexed as a 'snippet' titled 'Notes'. The copy makes lowercase ids in
    /// 8-4-4-4-12 hex form, with a '4' version digit and a variant digit taken from 89ab. The notes
    /// triggers are dropped before their table, so the stale 'notes' rows are removed by the final
    /// DELETE.
    /// </summary>
    public const string V2 =
        """
        ALTER TABLE Resources ADD COLUMN Context TEXT NULL;

        DROP TRIGGER TR_Resources_ai;
        DROP TRIGGER TR_Resources_au;
        CREATE TRIGGER TR_Resources_ai AFTER INSERT ON Resources BEGIN
          INSERT INTO SearchIndex(EntityId, Title, Body, EntityKind)
          VALUES (replace(new.Id,'-',''), new.Name, trim(COALESCE(new.Path, new.Url, '') || ' ' || COALESCE(new.Context, '')), 'resource');
        END;
        CREATE TRIGGER TR_Resources_au AFTER UPDATE OF Name, Path, Url, Context ON Resources BEGIN
          UPDATE SearchIndex SET Title = new.Name, Body = trim(COALESCE(new.Path, new.Url, '') || ' ' || COALESCE(new.Context, ''))
          WHERE SearchIndex MATCH 'EntityId:"' || replace(new.Id,'-','') || '"' AND EntityKind = 'resource';
        END;

        CREATE TABLE Snippets(
          Id TEXT PRIMARY KEY,
          SpaceId TEXT NOT NULL REFERENCES Spaces(Id) ON DELETE CASCADE,
          Title TEXT NULL,
          Label TEXT NULL,
          Body TEXT NOT NULL,
          IsCode INTEGER NOT NULL DEFAULT 0,
          SortOrder INTEGER NOT NULL DEFAULT 0,
          CreatedUtc TEXT NOT NULL,
          UpdatedUtc TEXT NOT NULL
        );
        CREATE INDEX IX_Snippets_Space ON Snippets(SpaceId, SortOrder);

        CREATE TRIGGER TR_Snippets_ai AFTER INSERT ON Snippets BEGIN
          INSERT INTO SearchIndex(EntityId, Title, Body, EntityKind)
          VALUES (replace(new.Id,'-',''), trim(COALESCE(new.Title, '') || ' ' || COALESCE(new.Label, '')), new.Body, 'snippet');
        END;
        CREATE TRIGGER TR_Snippets_au AFTER UPDATE OF Title, Label, Body ON Snippets BEGIN
          UPDATE SearchIndex SET Title = trim(COALESCE(new.Title, '') || ' ' || COALESCE(new.Label, '')), Body = new.Body
          WHERE SearchIndex MATCH 'EntityId:"' || replace(new.Id,'-','') || '"' AND EntityKind = 'snippet';
        END;
        CREATE TRIGGER TR_Snippets_ad AFTER DELETE ON Snippets BEGIN
          DELETE FROM SearchIndex
          WHERE SearchIndex MATCH 'EntityId:"' || replace(old.Id,'-','') || '"' AND EntityKind = 'snippet';
        END;

        INSERT INTO Snippets(Id, SpaceId, Title, Label, Body, SortOrder, CreatedUtc, UpdatedUtc)
        SELECT lower(hex(randomblob(4))) || '-' || lower(hex(randomblob(2))) || '-4' || substr(lower(hex(randomblob(2))), 2) || '-' ||
               substr('89ab', abs(random()) % 4 + 1, 1) || substr(lower(hex(randomblob(2))), 2) || '-' || lower(hex(randomblob(6))),
               SpaceId, 'Notes', NULL, Body, 0, UpdatedUtc, UpdatedUtc
        FROM SpaceNotes WHERE length(trim(Body)) > 0;

        DROP TRIGGER TR_SpaceNotes_ai;
        DROP TRIGGER TR_SpaceNotes_au;
        DROP TRIGGER TR_SpaceNotes_ad;
        DROP TABLE SpaceNotes;
        DELETE FROM SearchIndex WHERE EntityKind = 'notes';
        """;
}
