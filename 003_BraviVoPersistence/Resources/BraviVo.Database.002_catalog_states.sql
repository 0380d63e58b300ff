-- Store version 2: one anti-rollback state per catalog ("packages", "providers") instead of one row.
BEGIN;
CREATE TABLE catalog_states (
  catalog TEXT PRIMARY KEY,
  sequence INTEGER NOT NULL,
  key_id TEXT NOT NULL,
  digest TEXT NOT NULL,
  verified_at TEXT NOT NULL,
  expires_at TEXT NOT NULL
);
INSERT INTO catalog_states(catalog, sequence, key_id, digest, verified_at, expires_at)
  SELECT 'packages', sequence, key_id, digest, verified_at, expires_at FROM catalog_state WHERE singleton = 1;
DROP TABLE catalog_state;
INSERT INTO schema_migrations(version) VALUES (2);
COMMIT;
