-- Test data of the update server stand-in: a product for each job. The tests run as version 1.0.
INSERT INTO freeman_prodList VALUES ('direct', '1.1.0.0'), ('latest', '1.0.0.0'), ('framework', '2.0.0.0'),
    ('several', '3.0.0.0'), ('complete', '1.1.0.0'), ('none', '1.1.0.0'),
    ('twodigit', '1.10.0.0');
INSERT INTO freeman_prodFrameVersion VALUES ('direct', '1.0', '4.0'), ('direct', '1.1', '4.0'), ('latest', '1.0', '4.0'),
    ('framework', '1.0', '4.0'), ('framework', '2.0', '4.8'),
    ('several', '1.0', '4.0'), ('several', '2.0', '4.0'), ('several', '3.0', '4.8'),
    ('complete', '1.0', '4.0'), ('complete', '1.1', '4.0'), ('none', '1.0', '4.0'), ('none', '1.1', '4.0'),
    ('twodigit', '1.0', '4.0'), ('twodigit', '1.9', '4.0'), ('twodigit', '1.10', '4.0');
INSERT INTO freeman_updatePatch VALUES ('direct', '1.0', '4.0', 'EN', 'current-framework.exe'),
    ('framework', '1.0', '4.0', 'EN', 'current-framework.exe'), ('framework', '1.0', '4.8', 'EN', 'new-framework.exe'),
    ('several', '1.0', '4.0', 'EN', 'current-framework.exe'), ('several', '1.0', '4.8', 'EN', 'new-framework.exe'),
    ('complete', '1.0', '4.0', 'CHS', 'new-framework.exe'), ('complete', '0.0', '4.0', 'EN', 'current-framework.exe'),
    ('twodigit', '1.0', '4.0', 'EN', 'current-framework.exe');
