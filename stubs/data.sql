-- Sample data of the update server stand-in: the example program (version 1.0.0.0) finds a direct upgrade to 1.1.
INSERT INTO freeman_prodList VALUES ('example', '1.1.0.0');
INSERT INTO freeman_prodFrameVersion VALUES ('example', '1.0', '4.8');
INSERT INTO freeman_prodFrameVersion VALUES ('example', '1.1', '4.8');
INSERT INTO freeman_updatePatch VALUES ('example', '1.0', '4.8', 'EN', 'example-1.1.exe');
INSERT INTO freeman_updatePatch VALUES ('example', '1.0', '4.8', 'CHS', 'example-1.1.exe');
