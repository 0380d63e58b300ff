-- Store version 3: the certificate register and the reminders already shown for it.
BEGIN;
CREATE TABLE cert_register (
  id TEXT PRIMARY KEY,
  firm_name TEXT,
  firm_vkn_hash TEXT,
  kind TEXT NOT NULL CHECK (kind IN ('nes', 'mali_muhur', 'kep')),
  provider_code TEXT,
  serial_hash TEXT,
  holder_hash TEXT,
  valid_until TEXT NOT NULL,
  owner TEXT,
  renewal_step INTEGER NOT NULL,
  source TEXT NOT NULL CHECK (source IN ('card', 'manual', 'excel')),
  note TEXT,
  replaced_by TEXT REFERENCES cert_register(id),
  created_at TEXT NOT NULL,
  updated_at TEXT NOT NULL
);
CREATE TABLE cert_notices (
  record_id TEXT NOT NULL REFERENCES cert_register(id) ON DELETE CASCADE,
  valid_until TEXT NOT NULL,
  threshold INTEGER NOT NULL,
  notified_at TEXT NOT NULL,
  PRIMARY KEY (record_id, valid_until, threshold)
);
INSERT INTO schema_migrations(version) VALUES (3);
COMMIT;
